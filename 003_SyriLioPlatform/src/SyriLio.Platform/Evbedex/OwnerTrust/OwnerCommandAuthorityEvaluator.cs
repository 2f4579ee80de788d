/*
 * Decides whether the Owner command surface may admit its next action, working only from one
 * immutable context snapshot. Evaluate projects the mission snapshot into current-owner and
 * next-successor ids and works out the AC and connectivity needs of the current phase. It then
 * checks hold conditions in a fixed order and returns the first that applies as a decision with
 * CanAdvance false, or a Ready decision if none applies. Held and Ready decisions carry the same
 * requirement flags and projected ids, so callers see what the phase demands even while held.
 */
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Evbedex.Power;

namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Immutable snapshot of Owner-command truth at one instant.
/// This record deliberately contains no UI objects or mutable services.
/// </summary>
public sealed record OwnerCommandAuthorityContext(
    OwnerCommandPhase Phase,
    bool StageAcceptanceSatisfied,
    bool StartupReady,
    bool WindowsSetupCustodyActive,
    bool QualificationFenceActive,
    bool IntentionalNetworkIsolation,
    WindowsPowerSnapshot Power,
    LiveNetworkTruth Network,
    EvbedexMissionSnapshot Mission);

/// <summary>
/// Pure, reusable decision surface.  Keeping this logic outside Command.xaml.cs
/// prevents admission semantics from becoming screen-local behavior.
/// </summary>
public static class OwnerCommandAuthorityEvaluator
{
    /// <summary>
    /// The order of checks is the precedence. A Complete phase reports tag "Complete" even when
    /// setup custody or a fence is also active, and ownership is checked before stage acceptance,
    /// power and network.
    /// </summary>
    public static OwnerCommandAuthorityDecision Evaluate(OwnerCommandAuthorityContext context)
    {
        // Power, Network and Mission are dereferenced below, so a null part throws
        // ArgumentNullException here instead of failing partway through evaluation.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(context.Power);
        ArgumentNullException.ThrowIfNull(context.Network);
        ArgumentNullException.ThrowIfNull(context.Mission);

        OwnerMissionProjection projection = OwnerMissionProjection.From(context.Mission);
        // Requirements are resolved before any hold check so that every returned decision, held or
        // ready, reports them.
        var (requiresAcPower, requiresExternalConnectivity) = ResolveRequirements(context);

        if (context.Phase == OwnerCommandPhase.Complete)
        {
            return Hold(
                "Mission complete; there is no successor command to admit.",
                "Complete",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        if (context.WindowsSetupCustodyActive)
        {
            return Hold(
                "Windows Setup owns the current custody boundary.",
                "Hold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        if (context.QualificationFenceActive)
        {
            return Hold(
                "A qualification fence intentionally withholds downstream successor authority.",
                "Hold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        // StartupReady gates only the Scan phase. In other phases a false StartupReady does not
        // cause a hold.
        if (context.Phase == OwnerCommandPhase.Scan && !context.StartupReady)
        {
            return Hold(
                "Boot Acceptance has not granted Owner workspace admission.",
                "StartupHold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        // A current owner id holds only while the status is Running or PauseRequested. With any
        // other status, evaluation continues and may reach Ready with a reason that names that
        // owner.
        if (projection.CurrentOwnerActionId is not null &&
            context.Mission.Status is EvbedexMissionStatus.Running or EvbedexMissionStatus.PauseRequested)
        {
            return Hold(
                projection.CurrentOwnerActionId +
                    " currently owns mission execution. A future successor cannot receive Owner command authority until current ownership reaches an accepted boundary.",
                "Hold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        if (!context.StageAcceptanceSatisfied)
        {
            return Hold(
                "The current Owner-stage acceptance contract is not yet satisfied.",
                "Hold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        if (requiresAcPower)
        {
            // A failed read or an Unknown AC line holds before portability is considered, so an
            // unread state is never treated as connected.
            if (!context.Power.ReadSucceeded ||
                context.Power.AcLine == AcLineState.Unknown)
            {
                return Hold(
                    "Current AC state is Unknown; EVBEDEX will not guess that the next action's power prerequisite is satisfied.",
                    "Hold",
                    requiresAcPower,
                    requiresExternalConnectivity,
                    projection);
            }

            // Only portable machines are held for missing AC. A laptop on battery in Authorization
            // holds here, but a non-portable machine with AcConnected false and a known AC state
            // passes.
            if (context.Power.IsPortable && !context.Power.AcConnected)
            {
                return Hold(
                    "The next admitted action requires external AC power.",
                    "Hold",
                    requiresAcPower,
                    requiresExternalConnectivity,
                    projection);
            }
        }

        if (requiresExternalConnectivity && !context.Network.ExternalConnectivityVerified)
        {
            // An active overlay without a physical underlay gets the VPN message. Otherwise, an
            // underlay that exists gets the "not verified" message, and no underlay gets the
            // generic requirement message.
            return Hold(
                context.Network.VpnOverlayActive && !context.Network.PhysicalUnderlayAvailable
                    ? "A VPN/virtual overlay is active, but no physical underlay is proven. Overlay presence cannot grant Internet authority."
                    : context.Network.PhysicalUnderlayAvailable
                        ? "Physical underlay exists, but external connectivity is not currently verified."
                        : "The next admitted action requires external connectivity, and no physical underlay is currently proven.",
                "Hold",
                requiresAcPower,
                requiresExternalConnectivity,
                projection);
        }

        // The reason names the current owner first, then the next successor, and falls back to a
        // generic sentence when the projection has neither id.
        string reason = projection.CurrentOwnerActionId is not null
            ? projection.CurrentOwnerActionId + " currently owns execution; Owner command remains a projection of that live mission state."
            : projection.NextLegalSuccessorActionId is not null
                ? projection.NextLegalSuccessorActionId + " is the next legal successor and all current admission predicates are satisfied."
                : "All current Owner-stage admission predicates are satisfied.";

        return new OwnerCommandAuthorityDecision(
            CanAdvance: true,
            requiresAcPower,
            requiresExternalConnectivity,
            ProjectionTag: "Ready",
            Reason: reason,
            CurrentOwnerActionId: projection.CurrentOwnerActionId,
            NextLegalSuccessorActionId: projection.NextLegalSuccessorActionId);
    }

    /// <summary>
    /// Scan needs connectivity only and Authorization needs both. Provision always needs AC, and
    /// needs connectivity unless IntentionalNetworkIsolation is set. Every other phase, including
    /// Complete, needs neither.
    /// </summary>
    private static (bool AcPower, bool Connectivity) ResolveRequirements(OwnerCommandAuthorityContext context)
    {
        return context.Phase switch
        {
            OwnerCommandPhase.Scan => (false, true),
            OwnerCommandPhase.Authorization => (true, true),
            OwnerCommandPhase.Provision => (
                true,
                !context.IntentionalNetworkIsolation),
            _ => (false, false)
        };
    }

    /// <summary>
    /// Every hold shares this shape with CanAdvance false. Only the reason and the tag ("Complete",
    /// "StartupHold" or "Hold") tell the holds apart.
    /// </summary>
    private static OwnerCommandAuthorityDecision Hold(
        string reason,
        string tag,
        bool requiresAcPower,
        bool requiresExternalConnectivity,
        OwnerMissionProjection projection)
    {
        return new OwnerCommandAuthorityDecision(
            false,
            requiresAcPower,
            requiresExternalConnectivity,
            tag,
            reason,
            projection.CurrentOwnerActionId,
            projection.NextLegalSuccessorActionId);
    }
}
