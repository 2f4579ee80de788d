/*
 * Decides whether a paused mission sitting between the accepted PR-1600 media step and the PR-1700
 * Setup launch may resume after a servicing restart; it only returns a decision record and
 * performs no action. Evaluate first screens the cursor with IsPotentialBoundary. It then picks a
 * recovery route, either from the servicing-restart marker in the operational state or from a
 * legacy proof built on the newest qualifying PR-1600 ledger entry. A fixed chain of checks
 * follows over the snapshot, state, successor graph and servicing observation. The first failing
 * check returns Hold or NotApplicable with a reason, and only a full pass yields Eligible with
 * RecoveryRoute set.
 */
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.Provisioning;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>
/// Immutable record pairing a chosen route with its reason and whether Windows 11 was verified;
/// equality comes from the record's values.
/// </summary>
public sealed record ProvisioningRouteDecision(
 ProvisioningRoute Route,
 string Reason,
 bool Windows11Verified);

/// <summary>
/// Result of Evaluate: Disposition alone drives CanResume, the two step ids show where the cursor
/// stands, and UsedLegacyLedgerBootProof tells which boot proof admitted an Eligible result.
/// </summary>
public sealed record ProvisioningServicingInterruptionResumeDecision(
 ProvisioningServicingInterruptionResumeDisposition Disposition,
 string? MissionId,
 string? LastAcceptedPredecessorActionId,
 string? NextLegalSuccessorActionId,
 bool UsedLegacyLedgerBootProof,
 string Reason)
{
    /// <summary>
    /// Hold and NotApplicable both yield false, so callers need only this flag to gate resumption.
    /// </summary>
    public bool CanResume => Disposition == ProvisioningServicingInterruptionResumeDisposition.Eligible;
    /// <summary>
    /// Set only through the initializer on Evaluate's Eligible result; both factory methods leave
    /// it null.
    /// </summary>
    public ProvisioningRoute? RecoveryRoute { get; init; }

    /// <summary>
    /// Carries no mission or step ids because the snapshot was either off the boundary or lacked
    /// any recovery marker.
    /// </summary>
    public static ProvisioningServicingInterruptionResumeDecision NotApplicable(string reason) => new(
        ProvisioningServicingInterruptionResumeDisposition.NotApplicable,
        null,
        null,
        null,
        false,
        reason);

    /// <summary>
    /// Copies the snapshot's mission, last completed and next step ids so the reason can be read
    /// against the real cursor; the legacy flag is always false here.
    /// </summary>
    public static ProvisioningServicingInterruptionResumeDecision Hold(EvbedexMissionSnapshot snapshot, string reason) => new(
        ProvisioningServicingInterruptionResumeDisposition.Hold,
        snapshot.MissionId,
        snapshot.LastCompletedStepId,
        snapshot.NextStepId,
        false,
        reason);
}

/// <summary>
/// Native-account/servicing-continuity recovery for the post-reboot interval
/// between accepted PR-1600 and exact PR-1700. This is deliberately narrower
/// than ordinary PR-1700 authority: ordinary resume still requires a Mission
/// Evidence Bookmark bound to the active OS/media, while this path can run when
/// Windows Update plus the hemisphere reboot interrupted an already invalidated
/// Setup launch. The MSSP still re-requires exact media, route, account scope
/// and servicing proof after admission.
/// </summary>
public static class ProvisioningServicingInterruptionResumePolicy
{
    /// <summary>
    /// Both step ids are compared case-insensitively everywhere in this class.
    /// </summary>
    public const string AcceptedMediaPredecessor = "PR-1600";
    public const string SetupLaunchSuccessor = "PR-1700";

    /// <summary>
    /// Loose prefilter that passes if any one of three cursor fields touches the boundary; for
    /// example LastCompleted=PR-1600 with Next=PR-1800 passes here and is held later by the exact
    /// successor check.
    /// </summary>
    public static bool IsPotentialBoundary(EvbedexMissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return string.Equals(snapshot.NextStepId, SetupLaunchSuccessor, StringComparison.OrdinalIgnoreCase)
            || string.Equals(snapshot.LastCompletedStepId, AcceptedMediaPredecessor, StringComparison.OrdinalIgnoreCase)
            || string.Equals(snapshot.LastTerminalStepId, AcceptedMediaPredecessor, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When requireDurableResumeMarker is false, only the ResumeRequired hold is skipped; every
    /// other check still runs.
    /// </summary>
    public static ProvisioningServicingInterruptionResumeDecision Evaluate(
        EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState state,
        WindowsServicingStateObservation servicing,
        bool windowsSetupCustodyActive,
        bool windows11AlreadyPresent,
        bool requireDurableResumeMarker = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(servicing);

        if (!IsPotentialBoundary(snapshot))
            return ProvisioningServicingInterruptionResumeDecision.NotApplicable(
                "Mission cursor is not at the accepted PR-1600 -> PR-1700 servicing-recovery boundary.");

        // Newest PR-1600 entry for this mission that completed or was skipped, granted eligibility
        // and named PR-1700 next, ordered by CompletedUtc or else TimestampUtc; null if
        // RecentEntries holds none.
        EvbedexMissionLedgerEntry? predecessorEntry = snapshot.RecentEntries
            .Where(entry =>
                string.Equals(entry.MissionId, snapshot.MissionId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.StepId, AcceptedMediaPredecessor, StringComparison.OrdinalIgnoreCase)
                && entry.Status is EvbedexStepStatus.Completed or EvbedexStepStatus.Skipped
                && entry.SuccessorEligibility == EvbedexSuccessorEligibility.Eligible
                && string.Equals(entry.NextStepId, SetupLaunchSuccessor, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.CompletedUtc ?? entry.TimestampUtc)
            .FirstOrDefault();

        // True only without a servicing marker, with ResumeRequired set, Path A failed, Path B
        // untried, and the entry's boot below both boot counters; e.g. entry boot 4 with current
        // boots 5 and 5 passes, entry boot 5 with current 5 fails.
        bool canUseLegacyLedgerProof =
            !state.PreSetupServicingRestartRequired
            && state.ResumeRequired
            && state.PathAStatus == ProvisioningRouteStatus.Failed
            && state.PathBStatus == ProvisioningRouteStatus.NotAttempted
            && predecessorEntry is not null
            && predecessorEntry.BootNumber < state.BootCount
            && predecessorEntry.BootNumber < snapshot.BootNumber;

        ProvisioningRoute? recoveryRoute = null;
        // The marker path wins; because the legacy proof requires the marker to be absent, the two
        // paths never both apply.
        if (state.PreSetupServicingRestartRequired)
        {
            // A marker without a stored route is held rather than defaulted to either path.
            if (state.PreSetupServicingRestartRoute is not { } route)
                return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                    "The servicing-restart receipt does not carry the selected Setup route. Exact PR-1700 recovery will not guess Path A or Path B.");
            recoveryRoute = route;
        }
        else if (canUseLegacyLedgerProof)
        {
            // Pre-fix Setup-Begin launch failures sometimes had no durable
            // failed-route receipt before the user rebooted. The retained PR-1600
            // ledger entry, failed Path-A terminal and Owner Resume are proof;
            // park Path B rather than inventing a host-preparation route.
            recoveryRoute = ProvisioningRoute.PathBLegacyCompatibility;
        }

        // NotApplicable rather than Hold; this is the only way out of the method with
        // recoveryRoute still null.
        if (!state.PreSetupServicingRestartRequired && !canUseLegacyLedgerProof)
            return ProvisioningServicingInterruptionResumeDecision.NotApplicable(
                "Exact PR-1600 -> PR-1700 is present, but neither a dedicated servicing-restart marker nor the one-time legacy later-boot ledger proof exists. This policy will not broaden ordinary PR-1700 resume authority.");

        // Host-level checks run before mission identity checks, so an installed Windows 11 holds
        // regardless of cursor state.
        if (windows11AlreadyPresent)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "Windows 11 is already present. Pre-Setup servicing recovery may not route a provisioned machine backward into PR-1700.");
        // Another Setup-family process holding custody blocks recovery even when every mission
        // check would pass.
        if (windowsSetupCustodyActive)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "Windows Setup custody is active. PR-1700 servicing recovery cannot reconstruct Setup while another Setup-family process owns custody.");
        // Both sources must name a mission and agree; a blank id on either side counts as a
        // conflict.
        if (string.IsNullOrWhiteSpace(snapshot.MissionId)
            || string.IsNullOrWhiteSpace(state.ActiveMissionId)
            || !string.Equals(snapshot.MissionId, state.ActiveMissionId, StringComparison.OrdinalIgnoreCase))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"Servicing recovery mission identity conflict: MissionEngine='{snapshot.MissionId ?? "<none>"}', OperationalState='{state.ActiveMissionId ?? "<none>"}'.");
        // Any status other than Paused holds, including running or completed states.
        if (snapshot.Status != EvbedexMissionStatus.Paused)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"Servicing recovery requires a durable Paused boundary after process/boot rehydration; current status is {snapshot.Status}.");
        // A non-blank current step means work is still in flight, so recovery waits for the cursor
        // to settle.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                snapshot.CurrentStepId + " still owns execution. Servicing recovery requires Current=<none> before exact PR-1700 admission.");
        // Needed because IsPotentialBoundary accepted a match on any single field; here the
        // successor must be exactly PR-1700.
        if (!string.Equals(snapshot.NextStepId, SetupLaunchSuccessor, StringComparison.OrdinalIgnoreCase))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"Durable successor authority is '{snapshot.NextStepId ?? "<none>"}', not exact {SetupLaunchSuccessor}.");
        // Both last-completed and last-terminal must equal PR-1600, so a later failed step
        // recorded as terminal holds.
        if (!string.Equals(snapshot.LastCompletedStepId, AcceptedMediaPredecessor, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(snapshot.LastTerminalStepId, AcceptedMediaPredecessor, StringComparison.OrdinalIgnoreCase))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"Servicing recovery requires accepted {AcceptedMediaPredecessor}; LastCompleted='{snapshot.LastCompletedStepId ?? "<none>"}', LastTerminal='{snapshot.LastTerminalStepId ?? "<none>"}'.");
        // Failed or unknown terminal statuses hold; a null status prints as unknown in the reason.
        if (snapshot.LastTerminalStepStatus is not (EvbedexStepStatus.Completed or EvbedexStepStatus.Skipped))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"{AcceptedMediaPredecessor} terminal status is {snapshot.LastTerminalStepStatus?.ToString() ?? "<unknown>"}, not an accepted completion.");
        // The terminal entry must itself grant eligibility, separate from the ledger entry filter
        // above.
        if (snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"{AcceptedMediaPredecessor} did not grant successor eligibility: {snapshot.LastTerminalSuccessorEligibility}.");

        // The successor graph must still list exactly one successor for PR-1600 and it must be
        // PR-1700; extra or missing transitions hold.
        var registered = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(AcceptedMediaPredecessor);
        if (registered.Count != 1 || !registered.Contains(SetupLaunchSuccessor, StringComparer.OrdinalIgnoreCase))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                $"Canonical graph no longer exposes exactly one {AcceptedMediaPredecessor} -> {SetupLaunchSuccessor} transition. Registered=[{string.Join(",", registered)}].");
        // Recovery keeps the requirement for an accepted Scan/Prepare step and a non-blank
        // evidence bookmark id.
        if (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "The active mission is missing its accepted Scan/Prepare Mission Evidence Bookmark binding.");
        // Legacy proof already implies ResumeRequired, so this can only fire on the marker path
        // when ResumeRequired is unset.
        if (requireDurableResumeMarker && !state.ResumeRequired && !canUseLegacyLedgerProof)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "Operational State does not carry ResumeRequired; new servicing-interruption recovery was not durably armed. The one-time legacy Jordan bridge may substitute only its already-proven Path-A-failed/Path-B retained-ledger later-boot evidence.");
        // On the marker path the current boot must be strictly later than the observed one, e.g.
        // observed 7 and current 8 passes, 7 and 7 holds; the legacy path already proved boot
        // ordering.
        bool hasLaterBootProof =
            (state.PreSetupServicingRestartRequired
                && state.PreSetupServicingRestartObservedBootNumber is { } observedBoot
                && state.BootCount > observedBoot)
            || (canUseLegacyLedgerProof && predecessorEntry is not null);
        if (!hasLaterBootProof)
        {
            // Reports boot numbers when a marker exists, otherwise explains that the ledger proof
            // is absent.
            string evidence = state.PreSetupServicingRestartRequired
                ? $"ObservedBoot={state.PreSetupServicingRestartObservedBootNumber?.ToString() ?? "<none>"}; CurrentBoot={state.BootCount}."
                : "Dedicated servicing marker is absent and the retained PR-1600 ledger does not prove a later physical boot.";
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "A later physical boot after accepted PR-1600 is not proven. " + evidence);
        }
        // Inconclusive evidence is checked before pending evidence, so an unreadable state never
        // reports as pending.
        if (!servicing.IsConclusive)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "Windows servicing state is inconclusive after the restart. " + servicing.Evidence);
        if (servicing.IsPending)
            return ProvisioningServicingInterruptionResumeDecision.Hold(snapshot,
                "Windows still reports pending servicing/restart evidence. " + servicing.Evidence);

        // The null-forgiving access holds because canUseLegacyLedgerProof required a non-null
        // predecessorEntry.
        string boundaryEvidence = canUseLegacyLedgerProof
            ? $"legacy retained-ledger boot proof from PR-1600 boot {predecessorEntry!.BootNumber} to current boot {state.BootCount}"
            : $"dedicated servicing marker boot {state.PreSetupServicingRestartObservedBootNumber} to current boot {state.BootCount}";

        // Step ids are fixed to the constants rather than copied from the snapshot, and the reason
        // notes that media must be re-proved before admission.
        return new(
            ProvisioningServicingInterruptionResumeDisposition.Eligible,
            snapshot.MissionId,
            AcceptedMediaPredecessor,
            SetupLaunchSuccessor,
            canUseLegacyLedgerProof,
            $"Mission {snapshot.MissionId} is paused after accepted {AcceptedMediaPredecessor}; exact {SetupLaunchSuccessor} is parked for {recoveryRoute}, a later physical boot is proven by {boundaryEvidence}, and fresh Windows servicing evidence is clear. Media must still be re-proved before Owner admission.")
        {
            RecoveryRoute = recoveryRoute,
        };
    }
}
