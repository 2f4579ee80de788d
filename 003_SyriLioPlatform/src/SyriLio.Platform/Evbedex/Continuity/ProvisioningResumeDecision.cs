/*
 * Immutable resume decision: whether to resume, on which route and checkpoint, why, an optional
 * managed ISO path, both route statuses and four restart or assurance flags.
 */
namespace SyriLio.Platform.Evbedex.Continuity;

public sealed record ProvisioningResumeDecision(
    bool ResumeProvisioning,
    ProvisioningRoute Route,
    ProvisioningCheckpoint Checkpoint,
    string Reason,
    string? ManagedIsoPath,
    ProvisioningRouteStatus PathAStatus,
    ProvisioningRouteStatus PathBStatus,
    bool PostProvisionAssuranceRequired,
    bool PreProvisionRestartReconciliationRequired,
    bool PreProvisionPhysicalRebootObserved,
    bool PreProvisionRestartRequestArmed)
{
    /// <summary>
    /// Builds a non-resuming decision carrying only the reason; every other value is Path A, None,
    /// null, NotAttempted or false.
    /// </summary>
    public static ProvisioningResumeDecision None(string reason)
        => new(false, ProvisioningRoute.PathAStandard, ProvisioningCheckpoint.None, reason, null, ProvisioningRouteStatus.NotAttempted, ProvisioningRouteStatus.NotAttempted, false, false, false, false);
}
