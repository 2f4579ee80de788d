namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Derived Owner ignition/admission answer.
/// This is intentionally not WindowsActivationState and not an activation proof.
/// It answers only: can the next command action be admitted right now, and why?
/// </summary>
public sealed record OwnerCommandAuthorityDecision(
    bool CanAdvance,
    bool RequiresAcPower,
    bool RequiresExternalConnectivity,
    string ProjectionTag,
    string Reason,
    string? CurrentOwnerActionId,
    string? NextLegalSuccessorActionId);
