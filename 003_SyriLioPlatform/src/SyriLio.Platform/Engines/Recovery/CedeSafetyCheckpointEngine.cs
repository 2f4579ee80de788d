/*
 * Creates a Windows System Restore point through the WMI SystemRestore class, then lists the
 * existing restore points to confirm that a recent one exists. CreateAndVerifyAsync runs both
 * phases on a thread-pool task and reports them as progress steps 1 and 2 of 3. A refusal from
 * WMI, an empty or stale list, or a caught WMI, COM or access exception all go through Fail. Fail
 * reports a terminal failure step and publishes a Failed event. Success reports a terminal
 * complete step and publishes a Verified event on the shared engineering event bus.
 */
using System.Management;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Engines.Recovery;

/// <summary>
/// Progress record: Step counts up to TotalSteps, and IsFailure or IsComplete marks the last report
/// of a run.
/// </summary>
public sealed record CedeProgressUpdate(
    string Phase,
    string Detail,
    int TotalSteps,
    int Step,
    bool IsFailure = false,
    bool IsComplete = false);

/// <summary>
/// Outcome handed back to the caller, with the same message that went to progress and to the event
/// bus.
/// </summary>
public sealed record CedeCheckpointResult(bool Success, string Message);

/// <summary>
/// CEDE safety checkpoint: creates a System Restore point before the Microsoft workflow opens and
/// verifies that a restore point stands for this mission (Windows keeps at most one per day, so a
/// restore point made earlier today satisfies the boundary).
/// </summary>
public sealed class CedeSafetyCheckpointEngine
{
    /// <summary>
    /// Step 1 is creation, step 2 is verification, and every terminal report, whether success or
    /// failure, uses step 3 so a progress bar always ends full.
    /// </summary>
    private const int TotalSteps = 3;
    private const string Description = "SyriLio EVBEDEX safety checkpoint";
    /// <summary>
    /// A restore point is accepted if it was created no earlier than 24 hours before the run
    /// started: with a start of 10:00 UTC, 11:00 UTC the day before passes and 09:59 UTC the day
    /// before fails.
    /// </summary>
    private static readonly TimeSpan ReuseWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// The token is given to Task.Run and checked once between creation and verification.
    /// Cancellation is not in the catch filter, so it ends the task as cancelled rather than as a
    /// failed result.
    /// </summary>
    public Task<CedeCheckpointResult> CreateAndVerifyAsync(CancellationToken cancellationToken, IProgress<CedeProgressUpdate>? progress = null) =>
        Task.Run(() =>
        {
            // Captured in UTC before creation, so both the reuse window and the "just created"
            // test are measured from this instant.
            var started = DateTime.UtcNow;
            try
            {
                progress?.Report(new CedeProgressUpdate("Creating restore point", "Windows System Restore is recording the current system state.", TotalSteps, 1));
                // Binds to the SystemRestore class in root\default on the local machine (\\.\),
                // where CreateRestorePoint is invoked as a static WMI method.
                using (var restore = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null))
                {
                    var parameters = restore.GetMethodParameters("CreateRestorePoint");
                    parameters["Description"] = Description;
                    parameters["RestorePointType"] = 12; // MODIFY_SETTINGS
                    parameters["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
                    var result = restore.InvokeMethod("CreateRestorePoint", parameters, null);
                    // A missing result or a missing ReturnValue falls back to 1, so only an
                    // explicit 0 counts as success.
                    var code = Convert.ToUInt32(result?["ReturnValue"] ?? 1u);
                    if (code != 0)
                        return Fail(progress, $"System Restore refused the restore point (code {code}).");
                }

                // Checked only after creation: cancelling here leaves any restore point Windows
                // already made in place.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new CedeProgressUpdate("Verifying restore point", "EVBEDEX is confirming the restore point exists.", TotalSteps, 2));
                using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT Description, CreationTime, SequenceNumber FROM SystemRestore");
                // Converts each CreationTime to UTC and takes the newest point. With no points,
                // FirstOrDefault returns a default tuple whose Description is null.
                var newest = searcher.Get().Cast<ManagementObject>()
                    .Select(point => (Description: point["Description"]?.ToString() ?? string.Empty,
                        Created: ManagementDateTimeConverter.ToDateTime(point["CreationTime"]?.ToString() ?? string.Empty).ToUniversalTime(),
                        Sequence: point["SequenceNumber"]))
                    .OrderByDescending(point => point.Created)
                    .FirstOrDefault();
                // The projection always replaces a missing description with an empty string, so a
                // null Description can only mean the query returned no restore points.
                if (newest.Description is null || newest.Created < started - ReuseWindow)
                    return Fail(progress, "No restore point exists for this provisioning mission.");

                // A point dated up to one minute before the start counts as made by this run. With
                // a start of 10:00:00, a point at 09:59:30 reads "created and verified", while one
                // at 09:58:00 is reported as an earlier point covering this mission.
                var message = newest.Created >= started.AddMinutes(-1)
                    ? $"Restore point #{newest.Sequence} '{newest.Description}' created and verified."
                    : $"Restore point #{newest.Sequence} '{newest.Description}' from {newest.Created:u} protects this mission (Windows allows one per day).";
                // Completion is reported as step 3 of 3 with IsComplete set.
                progress?.Report(new CedeProgressUpdate("Safety checkpoint verified", message, TotalSteps, TotalSteps, IsComplete: true));
                Publish(EngineeringOutcome.Verified, message);
                return new CedeCheckpointResult(true, message);
            }
            catch (Exception exception) when (exception is ManagementException or PlatformNotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or TypeInitializationException)
            {
                // Only the filtered exception types become a failure result; any other exception
                // faults the returned task.
                return Fail(progress, "The restore point could not be made: " + exception.Message);
            }
        }, cancellationToken);

    /// <summary>
    /// Shared failure path: it reports the final step with IsFailure set, publishes a Failed event
    /// and returns an unsuccessful result carrying the same message.
    /// </summary>
    private static CedeCheckpointResult Fail(IProgress<CedeProgressUpdate>? progress, string message)
    {
        progress?.Report(new CedeProgressUpdate("Safety checkpoint failed", message, TotalSteps, TotalSteps, IsFailure: true));
        Publish(EngineeringOutcome.Failed, message);
        return new CedeCheckpointResult(false, message);
    }

    /// <summary>
    /// Any outcome other than Verified is published with Error severity and the "Failed" title.
    /// </summary>
    private static void Publish(EngineeringOutcome outcome, string detail) =>
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            Engine = EngineeringEngine.RestorePoint,
            Category = EngineeringCategory.Recovery,
            Severity = outcome == EngineeringOutcome.Verified ? EngineeringSeverity.Verified : EngineeringSeverity.Error,
            Outcome = outcome,
            Lifecycle = EngineeringLifecyclePolicy.FromOutcome(outcome),
            Title = outcome == EngineeringOutcome.Verified ? "CEDE Safety Checkpoint Verified" : "CEDE Safety Checkpoint Failed",
            OwnerNarrative = detail,
            EngineeringNarrative = "CEDE | SYSTEM RESTORE | " + detail,
            MatrixNarrative = $"CEDE:CHECKPOINT {outcome.ToString().ToUpperInvariant()}",
            Details = detail
        });
}
