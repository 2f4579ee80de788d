using SyriLio.Platform.Engines.Mission;

namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Converts live EVBEDEX mission state into Owner command vocabulary.
///
/// The critical identity rule is:
/// CurrentStepId and NextStepId may legitimately both be PROVISION while
/// EXECUTION owns the mission. Owner projection must prefer CurrentStepId.
/// This prevents an already-executing Provision from being incorrectly held
/// behind itself as if Execution had not yet closed.
/// </summary>
public sealed record OwnerMissionProjection(
    string? CurrentOwnerActionId,
    string? NextLegalSuccessorActionId,
    string State)
{
    public static OwnerMissionProjection From(EvbedexMissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A set CurrentStepId wins even when NextStepId names the same step; whitespace-only ids
        // count as absent.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
        {
            return new OwnerMissionProjection(
                snapshot.CurrentStepId,
                snapshot.NextStepId,
                "Running");
        }

        // Nothing is running, so no current owner exists.
        if (!string.IsNullOrWhiteSpace(snapshot.NextStepId))
        {
            return new OwnerMissionProjection(
                null,
                snapshot.NextStepId,
                "AwaitingAdmission");
        }

        // With neither step set, State falls back to the snapshot status name and no action ids
        // are reported.
        return new OwnerMissionProjection(
            null,
            null,
            snapshot.Status.ToString());
    }
}
