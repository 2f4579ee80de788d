/*
 * Decides whether a Provisioning mission may enter or re-enter the final install sequence, and
 * returns a typed decision record. Evaluate has two paths. The first handles a snapshot where
 * "PR-2500" is still Current, with status Running or Paused: it recovers that owner in place and
 * sets RecoverExistingCurrentOwner. The second handles a Paused snapshot with no current step: its
 * last completed step must be "PR-2400", which is followed by "PR-2500", or "PR-2500", which is
 * followed by "PR-2600". Both paths also require ProvisioningSuccessorAdmissionGate to register
 * exactly one successor, and it must be the expected one. IsPotentialFinalInstallBoundary is a
 * lighter check over the same predecessor table.
 */
using SyriLio.Platform.Engines.Mission;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>Typed resume admission for the final autonomous install sequence.</summary>
public sealed record ProvisioningFinalInstallResumeDecision(
    ProvisioningFinalInstallResumeDisposition Disposition,
    string? MissionId,
    string? LastAcceptedPredecessorActionId,
    string? NextLegalSuccessorActionId,
    bool NeedsSuccessorReconciliation,
    bool RecoverExistingCurrentOwner,
    string Reason)
{
    /// <summary>
    /// Only Eligible resumes. Hold and NotApplicable both yield false.
    /// </summary>
    public bool CanResume => Disposition == ProvisioningFinalInstallResumeDisposition.Eligible;

    /// <summary>
    /// Leaves the mission and step IDs null and both flags false.
    /// </summary>
    public static ProvisioningFinalInstallResumeDecision NotApplicable(string reason) =>
        new(ProvisioningFinalInstallResumeDisposition.NotApplicable, null, null, null, false, false, reason);

    /// <summary>
    /// Copies LastCompletedStepId and NextStepId from the snapshot unchanged, even when those are
    /// the values that failed a check. Both flags are false.
    /// </summary>
    public static ProvisioningFinalInstallResumeDecision Hold(EvbedexMissionSnapshot snapshot, string reason) =>
        new(
            ProvisioningFinalInstallResumeDisposition.Hold,
            snapshot.MissionId,
            snapshot.LastCompletedStepId,
            snapshot.NextStepId,
            false,
            false,
            reason);
}

/// <summary>
/// Strict owner-directed resume policy for Provisioning after PR-2400 acceptance.
/// Accepting PR-2400 paused for administrator-presence prompting; the final-install resume replaces
/// that generic pause with one bounded same-boot autonomous install owner.
/// </summary>
public static class ProvisioningFinalInstallResumePolicy
{
    public const string ReadyPredecessor = "PR-2400";
    /// <summary>
    /// IsolationSuccessor and IsolationPredecessor share the value "PR-2500". That step is the
    /// successor of "PR-2400" and the predecessor of "PR-2600", and each constant names one of
    /// those roles in the table.
    /// </summary>
    public const string IsolationSuccessor = "PR-2500";
    public const string IsolationPredecessor = "PR-2500";
    public const string InstallSuccessor = "PR-2600";

    /// <summary>
    /// Maps predecessor to successor, the opposite direction from the exact-resume table. Lookups
    /// ignore case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExpectedSuccessorByPredecessor =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [ReadyPredecessor] = IsolationSuccessor,
            [IsolationPredecessor] = InstallSuccessor
        };

    /// <summary>
    /// True only for a completed pre-cutoff road-end that no longer owns execution and
    /// still presents the exact accepted predecessor ledger consumed by the final-install resume.
    /// Callers must pair this quick witness with a full successful Sentry validation
    /// before reconciling a legacy pause into PR-2500.
    /// </summary>
    public static bool IsPotentialFinalInstallBoundary(EvbedexMissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Checks only Paused status, an empty current step, and a last completed step found in the
        // table. It does not check NextStepId, the terminal step, its status, or successor
        // eligibility; Evaluate checks all of those.
        return snapshot.Status == EvbedexMissionStatus.Paused &&
               string.IsNullOrWhiteSpace(snapshot.CurrentStepId) &&
               !string.IsNullOrWhiteSpace(snapshot.LastCompletedStepId) &&
               ExpectedSuccessorByPredecessor.ContainsKey(snapshot.LastCompletedStepId);
    }

    /// <summary>
    /// interruptedIsolationOwnerSafeToRetry and interruptedIsolationOwnerRecoveryReason are read
    /// only in the interrupted "PR-2500" branch. The reason text is appended to that branch's hold
    /// or eligible message.
    /// </summary>
    public static ProvisioningFinalInstallResumeDecision Evaluate(
        EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState state,
        bool requireDurableResumeMarker = false,
        bool interruptedIsolationOwnerSafeToRetry = false,
        string? interruptedIsolationOwnerRecoveryReason = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);

        // This applies only when both IDs are blank. If only one is blank, the call falls into the
        // identity-conflict hold.
        if (string.IsNullOrWhiteSpace(snapshot.MissionId) && string.IsNullOrWhiteSpace(state.ActiveMissionId))
            return ProvisioningFinalInstallResumeDecision.NotApplicable(
                "No active Provisioning mission requires final-install resume.");

        if (string.IsNullOrWhiteSpace(snapshot.MissionId) ||
            string.IsNullOrWhiteSpace(state.ActiveMissionId) ||
            !string.Equals(snapshot.MissionId, state.ActiveMissionId, StringComparison.OrdinalIgnoreCase))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Final-install resume mission identity conflict: MissionEngine='{snapshot.MissionId ?? "<none>"}', " +
                $"OperationalState='{state.ActiveMissionId ?? "<none>"}'.");
        }

        // This narrowly supplements the road-end authority contract with the
        // exact current-boundary recovery predicate. An owner interrupted while running
        // PR-2500 is not stepwise-resumable, but remains the only same-owner interval when
        // its in-memory ownership and its evidence-qualified pre-disruption oracle survived.
        // No isolation action is replayed, no successor changes, and the existing snapshot
        // is retained rather than replaced with a new owner/run identity carrying unverified
        // network side-effect knowledge across the process-loss boundary.
        if (string.Equals(snapshot.CurrentStepId, IsolationSuccessor, StringComparison.OrdinalIgnoreCase) &&
            (snapshot.Status == EvbedexMissionStatus.Running || snapshot.Status == EvbedexMissionStatus.Paused))
        {
            // This branch runs before the Paused check, so a Running snapshot can reach it. The
            // marker is still enforced only when the caller asks for it.
            if (requireDurableResumeMarker && !state.ResumeRequired)
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "Interrupted PR-2500 recovery requires the durable ResumeRequired process-loss marker.");
            }

            // Here the predecessor must be exactly "PR-2400" on both completed and terminal
            // records, with eligibility Eligible. The terminal step status is not examined in this
            // branch.
            if (!string.Equals(snapshot.LastCompletedStepId, ReadyPredecessor, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(snapshot.LastTerminalStepId, ReadyPredecessor, StringComparison.OrdinalIgnoreCase) ||
                snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "Interrupted PR-2500 recovery requires accepted PR-2400 predecessor truth and successor eligibility to remain intact.");
            }

            // An existing isolation receipt holds this branch instead of recovering, so recovery
            // only covers attempts that left no receipt.
            if (state.PreInstallNetworkIsolationVerified)
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "PR-2500 already has a durable isolation receipt; same-owner recovery may not replay the isolation action.");
            }

            // The retry verdict comes from the caller. When it is false, the caller's reason, or a
            // default sentence if none was given, is appended to the hold text.
            if (!interruptedIsolationOwnerSafeToRetry)
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "PR-2500 was interrupted while Current, but present-tense evidence did not prove a pre-disruption same-owner retry boundary. " +
                    (interruptedIsolationOwnerRecoveryReason ?? "No recovery assessment was supplied."));
            }

            if (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "The interrupted PR-2500 mission is missing its accepted Scan/Prepare Mission Evidence Bookmark binding.");
            }

            // The count must be exactly 1, and the entry must match "PR-2500" ignoring case. A
            // registry of ["PR-2500", "PR-2550"] would hold.
            var recoverableSuccessors = ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(ReadyPredecessor);
            if (recoverableSuccessors.Count != 1 ||
                !recoverableSuccessors.Contains(IsolationSuccessor, StringComparer.OrdinalIgnoreCase))
            {
                return ProvisioningFinalInstallResumeDecision.Hold(
                    snapshot,
                    "Canonical graph no longer exposes exactly one PR-2400 -> PR-2500 transition; same-owner recovery is not admissible.");
            }

            // NeedsSuccessorReconciliation is false and RecoverExistingCurrentOwner is true. A
            // null recovery reason concatenates as an empty string.
            return new ProvisioningFinalInstallResumeDecision(
                ProvisioningFinalInstallResumeDisposition.Eligible,
                snapshot.MissionId,
                ReadyPredecessor,
                IsolationSuccessor,
                false,
                true,
                $"Mission {snapshot.MissionId} lost process custody while PR-2500 still owned execution. " +
                "Present-tense network evidence proves the interrupted attempt remained pre-disruption; re-entry retains PR-2500 as the same owner. " +
                interruptedIsolationOwnerRecoveryReason);
        }

        // From here on is the non-interrupted path. Any snapshot with "PR-2500" Current but a
        // status other than Running or Paused is held here.
        if (snapshot.Status != EvbedexMissionStatus.Paused)
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Final-install resume requires durable Paused mission custody; current status is {snapshot.Status}.");
        }

        // Paused snapshots with "PR-2500" Current were handled above, so this catches any other
        // Current step.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"{snapshot.CurrentStepId} still owns execution. Final-install process custody cannot be reconstructed while a numbered action remains Current.");
        }

        // The marker is checked after status and current step here. That only changes which reason
        // is reported first.
        if (requireDurableResumeMarker && !state.ResumeRequired)
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                "Operational State does not carry ResumeRequired; process-loss final-install reconciliation was not durably armed.");
        }

        var predecessor = snapshot.LastCompletedStepId;
        // TryGetValue both validates the predecessor and yields its successor. For example,
        // "PR-2400" yields "PR-2500", and "PR-2500" yields "PR-2600".
        if (string.IsNullOrWhiteSpace(predecessor) ||
            !ExpectedSuccessorByPredecessor.TryGetValue(predecessor, out var expectedSuccessor))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Last completed action '{predecessor ?? "<none>"}' is not a WP-07 D1 final-install predecessor.");
        }

        // The terminal record must name the same step as the completed record.
        if (!string.Equals(snapshot.LastTerminalStepId, predecessor, StringComparison.OrdinalIgnoreCase))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Final-install resume expected terminal predecessor {predecessor}, but LastTerminal='{snapshot.LastTerminalStepId ?? "<none>"}'.");
        }

        // A null terminal status fails the pattern and is reported as "<unknown>".
        if (snapshot.LastTerminalStepStatus is not (EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Predecessor {predecessor} is terminal as {snapshot.LastTerminalStepStatus?.ToString() ?? "<unknown>"}, not an accepted completion.");
        }

        if (snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Predecessor {predecessor} did not grant successor eligibility: {snapshot.LastTerminalSuccessorEligibility}.");
        }

        var registeredSuccessors =
            ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(predecessor);
        // The reason lists the registered successors, so a mismatch such as an empty list shows as
        // "Registered=[]".
        if (registeredSuccessors.Count != 1 ||
            !registeredSuccessors.Contains(expectedSuccessor, StringComparer.OrdinalIgnoreCase))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Canonical graph does not expose exactly one final-install successor {predecessor} -> {expectedSuccessor}. " +
                $"Registered=[{string.Join(",", registeredSuccessors)}].");
        }

        // A blank NextStepId is allowed past this check. A non-blank one must equal the expected
        // successor, so no other successor can be substituted.
        var noDurableSuccessor = string.IsNullOrWhiteSpace(snapshot.NextStepId);
        if (!noDurableSuccessor &&
            !string.Equals(snapshot.NextStepId, expectedSuccessor, StringComparison.OrdinalIgnoreCase))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Durable successor authority is {snapshot.NextStepId}, but WP-07 D1 admits {expectedSuccessor}. No successor substitution is permitted.");
        }

        // This is true only when NextStepId is blank and the predecessor is "PR-2400". It becomes
        // the NeedsSuccessorReconciliation flag of the Eligible decision.
        var preD1Reconciliation = noDurableSuccessor &&
                                   string.Equals(predecessor, ReadyPredecessor, StringComparison.OrdinalIgnoreCase);

        // For example, predecessor "PR-2500" with a blank NextStepId is held here, because only
        // the "PR-2400" case may be reconciled from an empty next step.
        if (noDurableSuccessor && !preD1Reconciliation)
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                $"Accepted {predecessor} has no durable Next successor. Only the documented pre-D1 PR-2400 road-end may be explicitly reconciled from Next=<none>.");
        }

        if (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                "The active mission is missing its accepted Scan/Prepare Mission Evidence Bookmark binding.");
        }

        // Only a target of "PR-2600" needs the isolation receipt. Moving from "PR-2400" to
        // "PR-2500" passes without it.
        if (string.Equals(expectedSuccessor, InstallSuccessor, StringComparison.OrdinalIgnoreCase) &&
            !state.PreInstallNetworkIsolationVerified)
        {
            return ProvisioningFinalInstallResumeDecision.Hold(
                snapshot,
                "PR-2600 resume requires the durable PR-2500 network-isolation verification receipt.");
        }

        // The reconciliation case explains that the single successor will be acquired. The
        // ordinary case names the existing durable successor.
        var reason = preD1Reconciliation
            ? $"Mission {snapshot.MissionId} is the documented pre-D1 road-end after accepted {ReadyPredecessor}. " +
              "The updated graph has exactly one legal successor, PR-2500; explicit Owner admission may atomically reconcile and acquire it."
            : $"Mission {snapshot.MissionId} is paused after accepted {predecessor}; exact durable successor {expectedSuccessor} is eligible for Owner resume.";

        // RecoverExistingCurrentOwner is always false on this path. Successor reconciliation is
        // requested only in the pre-D1 case.
        return new ProvisioningFinalInstallResumeDecision(
            ProvisioningFinalInstallResumeDisposition.Eligible,
            snapshot.MissionId,
            predecessor,
            expectedSuccessor,
            preD1Reconciliation,
            false,
            reason);
    }
}
