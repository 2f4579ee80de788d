namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Exit authority is stronger than ignition authority.
/// EVBEDEX may have no successor command in a given phase, but exit must still be
/// blocked while current ownership is open.
/// </summary>
public sealed record OwnerExitTrustDecision(
    bool CanExit,
    string Reason,
    string? CurrentOwnerActionId,
    string? NextLegalSuccessorActionId);
