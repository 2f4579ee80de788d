/*
 * Keeps an in-memory list of window observations mirrored to a JSON-lines ledger under the WIE
 * evidence folder. Every report and query first calls LoadPersistedEvidence, which reads only the
 * ledger lines added since the last read and appends them to the list. Record builds an
 * observation from an automation element, appends it to the file and to the list under the same
 * lock, and advances the read counter so its own line is not read back. The reports differ only in
 * framing: a live view of the latest observation, a plain list, and an issue report cut around the
 * first unverified row.
 */
using System.Text.Json;
using System.Windows.Automation;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.WindowIdentity;

/// <summary>
/// Diagnostic surface of the Window Identity Engine: the window observations recorded in the WIE
/// evidence ledger, rendered for the hidden diagnostics console and the issue report.
/// </summary>
public static class WindowIdentityEngine
{
    /// <summary>
    /// Guards History and _evidenceLinesRead together. LoadPersistedEvidence takes it again while
    /// callers already hold it, which works because Monitor locks are reentrant.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<WindowIdentityObservation> History = [];
    /// <summary>
    /// Number of ledger lines already consumed, including blank and unparseable lines, so each line
    /// is read at most once.
    /// </summary>
    private static int _evidenceLinesRead;

    private static string EvidencePath => Path.Combine(RuntimePaths.EvidenceWie, "window-identity.jsonl");

    /// <summary>
    /// True when any observation, loaded or recorded, has IdentityVerified false.
    /// </summary>
    public static bool HasDiagnosticIssues
    {
        get
        {
            LoadPersistedEvidence();
            lock (Gate) return History.Any(IsIssue);
        }
    }

    public static string BuildLiveDiagnosticReport()
    {
        LoadPersistedEvidence();
        lock (Gate)
        {
            if (History.Count == 0)
                return "WINDOW IDENTITY ENGINE\n\nWaiting for the first owned window observation...";

            // The latest observation is simply the last one added, whether it came from the file
            // or from Record.
            var last = History[^1];
            return "WINDOW IDENTITY ENGINE\n\n"
                + $"LATEST EVENT ........... {last.Event}\n"
                + $"MISSION / STEP ......... {last.Mission} / {last.Step}\n"
                + $"PROCESS ................ {last.ProcessFamily} (PID {last.PID})\n"
                + $"WINDOW ................. {last.Title}\n"
                + $"BOUNDS ................. {last.Width:F0}x{last.Height:F0}@{last.Left:F0},{last.Top:F0}\n"
                + $"IDENTITY VERIFIED ...... {(last.IdentityVerified ? "YES" : "NO")}\n\n"
                + "OBSERVATION HISTORY\n"
                + Format(History);
        }
    }

    public static string BuildSystoryDiagnosticReport()
    {
        LoadPersistedEvidence();
        lock (Gate)
            return History.Count == 0
                ? "SYSTORY // WINDOW IDENTITY\n\nNo window identity evidence has been published."
                : "SYSTORY // WINDOW IDENTITY\n\n" + Format(History);
    }

    public static string BuildIssueReport()
    {
        LoadPersistedEvidence();
        lock (Gate)
        {
            if (History.Count == 0)
                return string.Empty;

            // The issue window starts two rows before the first unverified observation and holds
            // at most seven rows. A first issue at index 5 gives rows 3 to 9, and an issue at
            // index 0 or 1 starts at row 0. With no issue, every row is printed.
            var issue = History.FindIndex(observation => IsIssue(observation));
            var rows = issue < 0 ? History : History.Skip(Math.Max(0, issue - 2)).Take(7);
            return "SYRILIO — EVBEDEX WINDOW IDENTITY DIAGNOSTIC REPORT\n\n"
                + $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n"
                + Format(rows);
        }
    }

    /// <summary>Records one observation of an owned window (null when it could not be found): appended to the evidence ledger and the history.</summary>
    public static void Record(WindowIdentityContext context, AutomationElement? window, string @event)
    {
        // With no window, bounds are an all-zero rectangle, and PID, handle and title fall back to
        // 0 and empty, so the row is still recorded as Absent.
        var bounds = window is null ? default : window.Current.BoundingRectangle;
        var observation = new WindowIdentityObservation(
            DateTime.UtcNow, context.Mission, context.Route, context.Step, context.Engine,
            context.ProcessFamily.ToString(), window?.Current.ProcessId ?? 0, window?.Current.NativeWindowHandle ?? 0, window?.Current.Name ?? string.Empty,
            bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            window is null ? "Absent" : "Present", window is not null, @event,
            SemanticStage: context.SemanticStage, WindowClass: window?.Current.ClassName ?? string.Empty,
            Reason: window is null ? $"No {context.ProcessFamily} window was found." : string.Empty);
        lock (Gate)
        {
            // Pending lines are consumed first so the counter equals the file's line count before
            // this append; the increment below then accounts for exactly the one line written
            // here.
            LoadPersistedEvidence();
            Directory.CreateDirectory(RuntimePaths.EvidenceWie);
            File.AppendAllText(EvidencePath, JsonSerializer.Serialize(observation) + Environment.NewLine);
            // Counts this process's own line so the next load skips it instead of adding the
            // observation a second time.
            _evidenceLinesRead++;
            History.Add(observation);
        }
    }

    private static bool IsIssue(WindowIdentityObservation observation) => !observation.IdentityVerified;

    private static void LoadPersistedEvidence()
    {
        lock (Gate)
        {
            if (!File.Exists(EvidencePath))
                return;

            // Every new line is counted, even ones later dropped, so the next read resumes at the
            // end of the file.
            var appended = File.ReadLines(EvidencePath).Skip(_evidenceLinesRead).ToList();
            _evidenceLinesRead += appended.Count;
            // Only the last 120 non-blank lines of each new batch are parsed. A first load of a
            // 500-line ledger adds at most 120 rows, and the rest stay counted but unloaded.
            foreach (var line in appended.Where(line => !string.IsNullOrWhiteSpace(line)).TakeLast(120))
            {
                try
                {
                    // A line that fails to parse is skipped silently and stays counted.
                    if (JsonSerializer.Deserialize<WindowIdentityObservation>(line) is { } row)
                        History.Add(row);
                }
                catch (JsonException)
                {
                }
            }
        }
    }

    /// <summary>
    /// One row per observation with local time to the millisecond and padded columns. TrimEnd
    /// removes the trailing spaces left when Adjudication and Reason are empty.
    /// </summary>
    private static string Format(IEnumerable<WindowIdentityObservation> rows) => string.Join(Environment.NewLine,
        rows.Select(x => $"{x.TimestampUtc.ToLocalTime():HH:mm:ss.fff}  WIE  {x.Step,-8} {x.ProcessFamily,-18} {x.Event,-22} VERIFIED={(x.IdentityVerified ? "YES" : "NO"),-3} {x.Adjudication} {x.Reason}".TrimEnd()));
}
