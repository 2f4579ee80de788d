/*
 * Decides whether a paused Provisioning mission may resume at exactly its recorded next step, by
 * checking the mission engine snapshot against the operational state. Evaluate runs a fixed chain
 * of checks. It returns NotApplicable when neither side names a mission, a Hold carrying a reason
 * at the first check that fails, and Eligible only after every check passes. The private
 * successor-to-predecessor table holds the rule both methods use: next step "PR-0400" needs
 * "PR-0300" completed, and "PR-0500" needs "PR-0400". IsQualifiedSafeSuccessor reports membership
 * in that same table.
 */
using SyriLio.Platform.Engines.Mission;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>Exact-step resume admission for the Provisioning safe checkpoint interval.</summary>
public static class ProvisioningExactResumePolicy
{
    public const string SafetyCheckpointSuccessor = "PR-0400";
    public const string MediaAcquisitionSuccessor = "PR-0500";

    /// <summary>
    /// The whitespace test comes first because ContainsKey throws on a null key. The lookup ignores
    /// case, so "pr-0500" also qualifies.
    /// </summary>
    public static bool IsQualifiedSafeSuccessor(string? stepId) =>
        !string.IsNullOrWhiteSpace(stepId) &&
        ExpectedPredecessorBySuccessor.ContainsKey(stepId);

    /// <summary>
    /// requireDurableResumeMarker defaults to false, so the ResumeRequired check runs only when the
    /// caller opts in.
    /// </summary>
    public static ProvisioningExactResumeDecision Evaluate(
        EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState state,
        bool windowsSetupCustodyActive,
        bool requireDurableResumeMarker = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);

        // This applies only when both IDs are blank. If only one is blank, the call falls through
        // to the identity-conflict hold below.
        if (string.IsNullOrWhiteSpace(snapshot.MissionId) && string.IsNullOrWhiteSpace(state.ActiveMissionId))
            return ProvisioningExactResumeDecision.NotApplicable("No active Provisioning mission requires exact resume.");

        // This runs before the identity checks, so a mission whose IDs disagree is still held with
        // the custody reason while custody is active.
        if (windowsSetupCustodyActive)
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                "Windows Setup custody is active. WP-05 pre-Setup pause/exit authority cannot cross the Setup custody boundary.");

        // The comparison is ordinal and ignores case, so "M1" and "m1" count as the same mission.
        if (string.IsNullOrWhiteSpace(snapshot.MissionId) ||
            string.IsNullOrWhiteSpace(state.ActiveMissionId) ||
            !string.Equals(snapshot.MissionId, state.ActiveMissionId, StringComparison.OrdinalIgnoreCase))
        {
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Exact resume mission identity conflict: MissionEngine='{snapshot.MissionId ?? "<none>"}', " +
                $"OperationalState='{state.ActiveMissionId ?? "<none>"}'.");
        }

        if (snapshot.Status != EvbedexMissionStatus.Paused)
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Exact resume requires a durable Paused mission boundary; current status is {snapshot.Status}.");

        if (requireDurableResumeMarker && !state.ResumeRequired)
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                "The Mission Engine is paused, but Operational State does not carry a durable ResumeRequired marker. " +
                "Process-loss resume authority was not fully committed.");

        // A paused snapshot that still names a current step is held, even if every other field
        // would qualify.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"{snapshot.CurrentStepId} still owns execution. A safe checkpoint requires CurrentStepId to be empty before process custody is released.");

        // TryGetValue both validates the next step and yields its required predecessor. For
        // example, NextStepId "PR-0500" yields "PR-0400".
        if (string.IsNullOrWhiteSpace(snapshot.NextStepId) ||
            !ExpectedPredecessorBySuccessor.TryGetValue(snapshot.NextStepId, out var expectedPredecessor))
        {
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Next successor '{snapshot.NextStepId ?? "<none>"}' is not one of the WP-05 process-loss-safe pre-Setup boundaries.");
        }

        // Both the last completed step and the last terminal step must equal the predecessor. A
        // later step recorded as terminal therefore blocks resume.
        if (!string.Equals(snapshot.LastCompletedStepId, expectedPredecessor, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot.LastTerminalStepId, expectedPredecessor, StringComparison.OrdinalIgnoreCase))
        {
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Exact resume expected accepted predecessor {expectedPredecessor}, but LastCompleted='{snapshot.LastCompletedStepId ?? "<none>"}' " +
                $"and LastTerminal='{snapshot.LastTerminalStepId ?? "<none>"}'.");
        }

        // A null status fails this pattern and is reported as "<unknown>".
        if (snapshot.LastTerminalStepStatus is not (EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied))
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Predecessor {expectedPredecessor} is terminal as {snapshot.LastTerminalStepStatus?.ToString() ?? "<unknown>"}, not an accepted completion.");

        if (snapshot.LastTerminalSuccessorEligibility != EvbedexSuccessorEligibility.Eligible)
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                $"Predecessor {expectedPredecessor} did not grant successor eligibility: {snapshot.LastTerminalSuccessorEligibility}.");

        // The Scan/Prepare acceptance flag and a non-blank bookmark ID are both required.
        if (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
            return ProvisioningExactResumeDecision.Hold(
                snapshot,
                "The active mission is missing its accepted Scan/Prepare Mission Evidence Bookmark binding. Exact successor resume is not legal.");

        // Eligible is built directly rather than through Hold, carrying the mission, the
        // predecessor taken from the table, and the snapshot's next step.
        return new ProvisioningExactResumeDecision(
            ProvisioningExactResumeDisposition.Eligible,
            snapshot.MissionId,
            expectedPredecessor,
            snapshot.NextStepId,
            $"Mission {snapshot.MissionId} is paused after accepted {expectedPredecessor}; exact successor {snapshot.NextStepId} is eligible for Owner resume.");
    }

    /// <summary>
    /// This is declared after the methods, but static initializers run before the class is first
    /// used. It is keyed case-insensitively, matching the other comparisons.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ExpectedPredecessorBySuccessor =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SafetyCheckpointSuccessor] = "PR-0300",
            [MediaAcquisitionSuccessor] = "PR-0400"
        };
}
