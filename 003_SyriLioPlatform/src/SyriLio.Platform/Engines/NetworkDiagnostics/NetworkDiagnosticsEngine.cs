/*
 * Takes credential-blind snapshots of a wireless adapter by running a generated PowerShell script
 * in a child process and parsing its compressed JSON output into an observation. Each observation
 * goes into a shared in-memory history capped at 120 entries and is appended to a JSON-lines
 * evidence file, both under one lock. Every report builder first reloads the file when the history
 * is empty, then renders rows as fixed-width text. An observation is an issue when the intent says
 * the machine was connected but the expected profile was not found.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.NetworkDiagnostics;

/// <summary>
/// Property names double as the JSON keys the script emits and are read via nameof, so renaming one
/// breaks parsing; IsIssue is computed in C#, not by the script.
/// </summary>
public sealed record NetworkDiagnosticObservation(
    DateTimeOffset TimestampUtc,
    string Checkpoint,
    string? InterfaceAlias,
    string? InterfaceGuid,
    string? ExpectedSsid,
    string? CurrentNetwork,
    string? ExpectedProfile,
    bool ProfilePresent,
    bool AdminUp,
    bool LinkUp,
    bool HasIp,
    bool HasGateway,
    bool DnsResolved,
    bool ExternalReachable,
    bool IsIssue);

/// <summary>
/// Deterministic, credential-blind WLAN observer. It records adapter and profile state only.
/// It never reads, exports, displays or persists Wi-Fi passwords/key blobs.
/// </summary>
public static class NetworkDiagnosticsEngine
{
    /// <summary>
    /// Guards History and every read or append of the evidence file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Oldest first, so the last element is the newest checkpoint.
    /// </summary>
    private static readonly List<NetworkDiagnosticObservation> History = [];
    private static readonly string EvidencePath = Path.Combine(RuntimePaths.SensoryOperational, "EvbedexNetworkDiagnostics.jsonl");
    /// <summary>
    /// When this expires the capture is dropped and no observation is recorded.
    /// </summary>
    private static readonly TimeSpan DiagnosticTimeout = TimeSpan.FromSeconds(15);

    public static bool HasDiagnosticIssues
    {
        // Looks only at observations already in memory; it does not load the evidence file.
        get { lock (Gate) { return History.Any(x => x.IsIssue); } }
    }

    /// <summary>
    /// With a null intent the alias and profile are empty, so the script auto-picks an adapter and
    /// skips the profile check; passing false for includeExternalReachability skips the DNS and TCP
    /// probes.
    /// </summary>
    public static async Task CaptureAsync(string checkpoint,
        WlanConnectionIntent? intent = null,
        CancellationToken token = default,
        bool includeExternalReachability = true)
    {
        try
        {
            // A throw here is swallowed by the outer catch, so the call records nothing.
            Runtime.CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.SensoryOperational);
            // Wraps the value as a single-quoted PowerShell literal so it is treated as data; an
            // empty string becomes '', which PowerShell treats as false.
            string expectedAlias = PsQuote(intent?.InterfaceAlias ?? string.Empty);
            string expectedProfile = PsQuote(intent?.ProfileName ?? string.Empty);
            string includeExternal = includeExternalReachability ? "$true" : "$false";
            // Braces are doubled for C# interpolation. Profile presence is a case-insensitive
            // substring match on netsh output. The DNS and 2000 ms TCP probes run only when
            // external checks are on and both an IPv4 address and a gateway exist.
            string script = $@"$ErrorActionPreference = 'SilentlyContinue'
$expectedAlias = {expectedAlias}
$expectedProfile = {expectedProfile}
$includeExternal = {includeExternal}
$adapter = if ($expectedAlias) {{ Get-NetAdapter -Name $expectedAlias -IncludeHidden -ErrorAction SilentlyContinue }} else {{
    Get-NetAdapter -Physical -IncludeHidden | Where-Object {{ $_.NdisPhysicalMedium -eq 9 -or $_.InterfaceDescription -match 'Wireless|Wi-Fi|WLAN|802\.11' }} | Select-Object -First 1
}}
$connection = if ($adapter) {{ Get-NetConnectionProfile -InterfaceIndex $adapter.ifIndex -ErrorAction SilentlyContinue }} else {{ $null }}
$profilePresent = $false
if ($expectedProfile) {{
    $rawProfiles = (netsh wlan show profiles 2>$null | Out-String)
    $profilePresent = $rawProfiles.IndexOf($expectedProfile, [StringComparison]::OrdinalIgnoreCase) -ge 0
}}
$ip = if ($adapter) {{ Get-NetIPConfiguration -InterfaceIndex $adapter.ifIndex -ErrorAction SilentlyContinue }} else {{ $null }}
$hasIp = [bool]($ip.IPv4Address.IPAddress)
$hasGateway = [bool]($ip.IPv4DefaultGateway.NextHop)
$dns = $false
$external = $false
if ($includeExternal -and $hasIp -and $hasGateway) {{
    try {{ $dns = [bool](Resolve-DnsName 'reachability-check.example' -Type A -ErrorAction Stop | Select-Object -First 1) }} catch {{}}
    if ($dns) {{
        $tcp = New-Object System.Net.Sockets.TcpClient
        try {{ $external = $tcp.ConnectAsync('reachability-check.example', 443).Wait(2000) -and $tcp.Connected }} catch {{}} finally {{ $tcp.Dispose() }}
    }}
}}
[pscustomobject]@{{
    InterfaceAlias = if ($adapter) {{ $adapter.Name }} else {{ $expectedAlias }}
    InterfaceGuid = if ($adapter) {{ $adapter.InterfaceGuid.ToString() }} else {{ $null }}
    AdminUp = [bool]($adapter -and $adapter.AdminStatus -eq 'Up')
    LinkUp = [bool]($adapter -and $adapter.Status -eq 'Up')
    CurrentNetwork = if ($connection) {{ $connection.Name }} else {{ $null }}
    ExpectedProfile = $expectedProfile
    ProfilePresent = [bool]$profilePresent
    HasIp = $hasIp
    HasGateway = $hasGateway
    DnsResolved = $dns
    ExternalReachable = [bool]$external
}} | ConvertTo-Json -Compress";
            // EncodedCommand expects base64 of UTF-16LE text, hence Encoding.Unicode; this also
            // avoids quoting the multi-line script on the command line.
            string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encodedCommand,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            })
            ?? throw new InvalidOperationException("PowerShell could not be started for network diagnostics.");

            // Both streams start draining before the wait, so a full pipe buffer cannot stall the
            // child.
            Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked token fires on caller cancellation or after the timeout, whichever comes
            // first.
            bounded.CancelAfter(DiagnosticTimeout);
            try
            {
                await process.WaitForExitAsync(bounded.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Timeout path: kill the whole tree, wait for it to exit, and return without an
                // observation.
                try { process.Kill(entireProcessTree: true); } catch { }
                try { await process.WaitForExitAsync(CancellationToken.None); } catch { }
                return;
            }
            catch (OperationCanceledException)
            {
                // Caller-cancel path: the rethrow is caught by the outer catch, so the caller sees
                // a normal completion.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }

            string stdout = await stdoutTask;
            // Stderr is drained but its text is not used.
            await stderrTask;
            // A nonzero exit or blank output records nothing.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(stdout)) return;

            using JsonDocument doc = JsonDocument.Parse(stdout.Trim());
            // The helpers read a missing or wrongly typed property as false or null instead of
            // throwing.
            JsonElement r = doc.RootElement;
            // For example, WasConnected true with ProfilePresent false makes IsIssue true; with a
            // null intent, wasConnected is false, so no issue is possible.
            bool wasConnected = intent?.WasConnected ?? false;
            bool profilePresent = Bool(r, nameof(NetworkDiagnosticObservation.ProfilePresent));
            // ExpectedSsid and ExpectedProfile come from the intent, not from the script's echoed
            // ExpectedProfile.
            var observation = new NetworkDiagnosticObservation(
                DateTimeOffset.UtcNow,
                checkpoint,
                String(r, nameof(NetworkDiagnosticObservation.InterfaceAlias)),
                String(r, nameof(NetworkDiagnosticObservation.InterfaceGuid)),
                intent?.Ssid,
                String(r, nameof(NetworkDiagnosticObservation.CurrentNetwork)),
                intent?.ProfileName,
                profilePresent,
                Bool(r, nameof(NetworkDiagnosticObservation.AdminUp)),
                Bool(r, nameof(NetworkDiagnosticObservation.LinkUp)),
                Bool(r, nameof(NetworkDiagnosticObservation.HasIp)),
                Bool(r, nameof(NetworkDiagnosticObservation.HasGateway)),
                Bool(r, nameof(NetworkDiagnosticObservation.DnsResolved)),
                Bool(r, nameof(NetworkDiagnosticObservation.ExternalReachable)),
                wasConnected && !profilePresent);

            // Adding, trimming and appending under one lock keeps file order matching history
            // order.
            lock (Gate)
            {
                History.Add(observation);
                // Adding a 121st entry drops index 0, leaving 120.
                if (History.Count > 120) History.RemoveAt(0);
                File.AppendAllText(EvidencePath, JsonSerializer.Serialize(observation) + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Restores history from the file only when memory is empty, so after any capture in this
    /// process the file is not read.
    /// </summary>
    public static void LoadPersistedEvidence()
    {
        lock (Gate)
        {
            Runtime.CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            if (History.Count > 0 || !File.Exists(EvidencePath)) return;
            // The whole file is scanned but only the last 120 non-blank lines are kept; lines that
            // fail to deserialize are skipped.
            foreach (string line in File.ReadLines(EvidencePath).Where(x => !string.IsNullOrWhiteSpace(x)).TakeLast(120))
            {
                try
                {
                    NetworkDiagnosticObservation? row = JsonSerializer.Deserialize<NetworkDiagnosticObservation>(line);
                    if (row is not null) History.Add(row);
                }
                catch { }
            }
        }
    }

    public static string BuildLiveDiagnosticReport()
    {
        LoadPersistedEvidence();
        lock (Gate)
        {
            if (History.Count == 0) return "NETWORK DISCOVERY / PRESERVATION\n\nWaiting for the first credential-blind WLAN checkpoint...";
            // Indexing with ^1 gives the newest observation, which fills the summary block above
            // the full history.
            NetworkDiagnosticObservation last = History[^1];
            return "NETWORK DISCOVERY / PRESERVATION\n\n"
                + $"LATEST CHECKPOINT ...... {last.Checkpoint}\n"
                + $"INTERFACE .............. {last.InterfaceAlias ?? "—"}\n"
                + $"PRE-MISSION SSID ....... {last.ExpectedSsid ?? "—"}\n"
                + $"WINDOWS PROFILE ........ {last.ExpectedProfile ?? "—"}\n"
                + $"PROFILE PRESENT ........ {YesNo(last.ProfilePresent)}\n"
                + $"ADAPTER ADMIN .......... {(last.AdminUp ? "UP" : "DOWN")}\n"
                + $"LINK ................... {(last.LinkUp ? "UP" : "DOWN")}\n"
                + $"IP / GATEWAY ........... {YesNo(last.HasIp)} / {YesNo(last.HasGateway)}\n"
                + $"DNS / EXTERNAL ......... {YesNo(last.DnsResolved)} / {YesNo(last.ExternalReachable)}\n\n"
                + "CHECKPOINT HISTORY\n"
                + Format(History);
        }
    }

    public static string BuildSystoryDiagnosticReport()
    {
        LoadPersistedEvidence();
        // Same rows as the live report's history section, without the latest-checkpoint summary.
        lock (Gate) return History.Count == 0 ? "SYSTORY // NETWORK\n\nNo Network evidence has been published." : "SYSTORY // NETWORK\n\n" + Format(History);
    }

    public static string BuildIssueReport()
    {
        LoadPersistedEvidence();
        lock (Gate)
        {
            // An empty string means there is nothing to report.
            if (History.Count == 0) return string.Empty;
            int issue = History.FindIndex(x => x.IsIssue);
            // Windows the first issue from two rows before to four after: an issue at index 10
            // gives rows 8–14, one at index 1 gives rows 0–6; with no issue, the whole history is
            // used.
            IEnumerable<NetworkDiagnosticObservation> rows = issue < 0 ? History : History.Skip(Math.Max(0, issue - 2)).Take(7);
            // The Generated stamp uses local time, not UTC.
            return "SYRILIO — EVBEDEX NETWORK DIAGNOSTIC REPORT\nCREDENTIAL-BLIND WLAN EVIDENCE\n\n"
                 + $"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\nCredential material captured: NO\n\n"
                 + Format(rows);
        }
    }

    /// <summary>
    /// Timestamps are shown in local time and columns are padded to fixed widths; rows are joined
    /// with no trailing newline.
    /// </summary>
    private static string Format(IEnumerable<NetworkDiagnosticObservation> rows) => string.Join(Environment.NewLine,
        rows.Select(x => $"{x.TimestampUtc.ToLocalTime():HH:mm:ss.fff}  NET  {x.Checkpoint,-22} PROFILE={(x.ProfilePresent ? "PRESENT" : "ABSENT"),-7} ADMIN={(x.AdminUp ? "UP" : "DOWN"),-4} LINK={(x.LinkUp ? "UP" : "DOWN"),-4} IP={(x.HasIp ? "YES" : "NO"),-3} GW={(x.HasGateway ? "YES" : "NO"),-3} DNS={(x.DnsResolved ? "YES" : "NO"),-3} EXT={(x.ExternalReachable ? "YES" : "NO"),-3}"));
    /// <summary>
    /// PowerShell also accepts typographic single quotes as string delimiters, so those are doubled
    /// alongside the ASCII apostrophe.
    /// </summary>
    private static string PsQuote(string value)
        => "'" + value.Replace("'", "''", StringComparison.Ordinal)
            .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
            .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
            .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
            .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal) + "'";
    /// <summary>
    /// Only a JSON true gives true; a missing property, false, or null gives false.
    /// </summary>
    private static bool Bool(JsonElement r, string n) => r.TryGetProperty(n, out JsonElement p) && p.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns null for a missing property, a JSON null, or any non-string value.
    /// </summary>
    private static string? String(JsonElement r, string n) => r.TryGetProperty(n, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    private static string YesNo(bool v) => v ? "YES" : "NO";
}
