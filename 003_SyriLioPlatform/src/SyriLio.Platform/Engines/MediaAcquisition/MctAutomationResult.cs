/*
 * Immutable outcome of a Media Creation Tool automation run, built through static factories that
 * fix which flags go together. Passed and Reused are the only shapes with Success set; they differ
 * only in whether a process id is present. Manual sets ManualFallback, and the last four factories
 * are failures marked by their own route or hold flags.
 */
namespace SyriLio.Platform.Engines.MediaAcquisition;

/// <summary>
/// The trailing flags default to false, so the positional calls in Passed, Reused and Manual leave
/// every route and hold flag cleared.
/// </summary>
public sealed record MctAutomationResult(
    bool Success,
    bool ManualFallback,
    int? ProcessId,
    string? IsoPath,
    string Message,
    bool RouteFailure = false,
    bool ResourcesReleased = false,
    bool FinalInstallCommitUncertain = false,
    bool FinalInstallHold = false,
    bool ServicingRestartHold = false)
{
    public static MctAutomationResult Passed(int processId, string isoPath, string message)
        => new(true, false, processId, isoPath, message);

    public static MctAutomationResult Reused(string isoPath, string message)
        => new(true, false, null, isoPath, message);

    public static MctAutomationResult Manual(string message)
        => new(false, true, null, null, message);

    /// <summary>
    /// Only this factory sets ResourcesReleased, and it passes through the caller's value; every
    /// other factory leaves it false.
    /// </summary>
    public static MctAutomationResult RouteFailed(string message, bool resourcesReleased)
        => new(
            Success: false,
            ManualFallback: false,
            ProcessId: null,
            IsoPath: null,
            Message: message,
            RouteFailure: true,
            ResourcesReleased: resourcesReleased);

    /// <summary>
    /// Sets both FinalInstallCommitUncertain and FinalInstallHold, so code that checks only
    /// FinalInstallHold also treats an uncertain commit as held.
    /// </summary>
    public static MctAutomationResult CommitUncertain(string message)
        => new(
            Success: false,
            ManualFallback: false,
            ProcessId: null,
            IsoPath: null,
            Message: message,
            FinalInstallCommitUncertain: true,
            FinalInstallHold: true);

    public static MctAutomationResult FinalInstallHeld(string message)
        => new(
            Success: false,
            ManualFallback: false,
            ProcessId: null,
            IsoPath: null,
            Message: message,
            FinalInstallHold: true);

    public static MctAutomationResult ServicingRestartHeld(string message)
        => new(
            Success: false,
            ManualFallback: false,
            ProcessId: null,
            IsoPath: null,
            Message: message,
            ServicingRestartHold: true);
}
