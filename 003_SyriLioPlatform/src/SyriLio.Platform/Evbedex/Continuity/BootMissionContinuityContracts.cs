/*
 * Holds the outcome of deciding whether a provisioning mission can resume at its exact step. Only
 * Eligible permits resume. NotApplicable carries no ids, and Hold copies the mission and step ids
 * from a mission snapshot.
 */
using SyriLio.Platform.Engines.Mission;

namespace SyriLio.Platform.Evbedex.Continuity;

public sealed record ProvisioningExactResumeDecision(
    ProvisioningExactResumeDisposition Disposition,
    string? MissionId,
    string? LastAcceptedPredecessorActionId,
    string? NextLegalSuccessorActionId,
    string Reason)
{
    public bool CanResume => Disposition == ProvisioningExactResumeDisposition.Eligible;

    public static ProvisioningExactResumeDecision NotApplicable(string reason)
        => new(ProvisioningExactResumeDisposition.NotApplicable, null, null, null, reason);

    public static ProvisioningExactResumeDecision Hold(EvbedexMissionSnapshot snapshot, string reason)
        => new(ProvisioningExactResumeDisposition.Hold, snapshot.MissionId, snapshot.LastCompletedStepId, snapshot.NextStepId, reason);
}
