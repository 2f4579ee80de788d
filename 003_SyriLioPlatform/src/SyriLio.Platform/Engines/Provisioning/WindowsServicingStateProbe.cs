/*
 * Reads three registry indicators that Windows servicing wants a restart: two keys whose existence
 * alone signals it, and one Session Manager value. Each check adds its label to the signals when
 * found, or an error entry when reading throws. Observe reports pending if any signal was found,
 * and conclusive only if no check threw. All three checks run even after one fires, so the
 * evidence lists every signal.
 */
using Microsoft.Win32;

namespace SyriLio.Platform.Engines.Provisioning;

/// <summary>Present-tense reading of whether Windows servicing needs a restart.</summary>
public sealed record WindowsServicingStateObservation(
    bool IsPending,
    bool IsConclusive,
    string Evidence);

public static class WindowsServicingStateProbe
{
    /// <summary>
    /// Enumerates the documented Windows servicing indicators. Missing keys and
    /// values are a conclusive negative; denied or failed observations are not.
    /// </summary>
    public static WindowsServicingStateObservation Observe()
    {
        var signals = new List<string>();
        var errors = new List<string>();

        ObserveKey(
            Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            "CBS:RebootPending",
            signals,
            errors);

        ObserveKey(
            Registry.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            "WindowsUpdate:RebootRequired",
            signals,
            errors);

        ObserveValue(
            Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager",
            "PendingFileRenameOperations",
            "SessionManager:PendingFileRenameOperations",
            signals,
            errors);

        // The two flags are independent: one signal plus one error gives Pending=True and
        // Conclusive=False.
        var isConclusive = errors.Count == 0;
        var isPending = signals.Count > 0;
        var evidence = $"Pending={isPending}; Conclusive={isConclusive}; " +
                       $"Signals={(signals.Count == 0 ? "<none>" : string.Join(",", signals))}; " +
                       $"Errors={(errors.Count == 0 ? "<none>" : string.Join(" | ", errors))}";

        return new WindowsServicingStateObservation(isPending, isConclusive, evidence);
    }

    private static void ObserveKey(
        RegistryKey root,
        string path,
        string signal,
        List<string> signals,
        List<string> errors)
    {
        try
        {
            // OpenSubKey returns null for a missing key, which counts as a conclusive negative;
            // only exceptions are recorded as errors.
            using var key = root.OpenSubKey(path);
            if (key is not null)
                signals.Add(signal);
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps to the innermost exception's message.
            errors.Add(signal + "=" + ex.GetBaseException().Message);
        }
    }

    private static void ObserveValue(
        RegistryKey root,
        string path,
        string valueName,
        string signal,
        List<string> signals,
        List<string> errors)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            // A missing key, or a key without this value, gives no signal; any value that is
            // present counts.
            if (key?.GetValue(valueName) is not null)
                signals.Add(signal);
        }
        catch (Exception ex)
        {
            errors.Add(signal + "=" + ex.GetBaseException().Message);
        }
    }
}
