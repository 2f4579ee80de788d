using SyriLio.Platform.Engines.Mission;

namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Authoritative answer to the owner's most sensitive question:
/// may SyriLio's user interface leave because work is durable elsewhere?
/// </summary>
public sealed class OwnerExitTrustDecision
{
    public OwnerExitTrustDecision(
        bool canLeave,
        string reason,
        string? currentStepId,
        string? nextStepId)
    {
        CanLeave = canLeave;
        // A reason is always required; passing null throws.
        Reason = reason ?? throw new ArgumentNullException(nameof(reason));
        CurrentStepId = currentStepId;
        NextStepId = nextStepId;
    }

    /// <summary>
    /// True when nothing owned by the current mission needs SyriLio's user session to remain alive.
    /// </summary>
    public bool CanLeave { get; }

    /// <summary>
    /// Human/current-generation precise reason. Safe to show directly in the shell.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// Both step ids may be null; the constructor accepts them without any check.
    /// </summary>
    public string? CurrentStepId { get; }

    public string? NextStepId { get; }
}
