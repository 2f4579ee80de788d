namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// Deterministic successor admission for the 27-action Provisioning Manager mission.
///
/// The orchestrator remains the authoritative ProvisioningStepRunner.  This gate is an
/// independent, durable-cursor adjudicator that deliberately consumes only the sealed
/// mission snapshot's successor authority plus the registered PR-0000 through PR-2900
/// mission graph.  It never reads volatile AppState or TagStateEngine shadow state.
/// </summary>
public sealed record ProvisioningSuccessorAdmissionDecision(
    ProvisioningSuccessorAdmissionDisposition Disposition,
    string? PredecessorActionId,
    string SuccessorActionId,
    string Reason)
{
    /// <summary>
    /// Only Admit means activate ran. ParkForOwnerPause means the successor was legal but was not
    /// started.
    /// </summary>
    public bool MayActivate => Disposition is ProvisioningSuccessorAdmissionDisposition.Admit;
}

public sealed class ProvisioningSuccessorAdmissionGate
{
    /// <summary>
    /// One lock guards the latch and every adjudication, so a concurrent latch lands either before
    /// the pause check or after activate has returned.
    /// </summary>
    private readonly object _admissionSync = new();
    private bool _ownerPauseIntent;

    /// <summary>
    /// Latches an Owner Pause request only after the orchestrator has had an opportunity to
    /// run its completed store-write edge.  This prevents a request that races the current
    /// atomic mutation from globally refusing that mutation's legal successor.
    /// </summary>
    public void LatchOwnerPauseIntent()
    {
        lock (_admissionSync)
        {
            _ownerPauseIntent = true;
        }
    }

    public void ClearOwnerPauseIntent()
    {
        lock (_admissionSync)
        {
            _ownerPauseIntent = false;
        }
    }

    /// <summary>
    /// Pending if the in-memory latch is set, if the snapshot records a pause request, or if its
    /// status is PauseRequested or Paused. Clearing the latch alone does not end a durable pause.
    /// </summary>
    public bool IsOwnerPausePending(EvbedexMissionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_admissionSync)
        {
            return IsOwnerPausePendingUnsafe(snapshot);
        }
    }

    /// <summary>
    /// Validates the requested numbered action against the durable mission graph and invokes
    /// its existing activation only in the legal admitted case.  A pending or superseded pause
    /// returns ParkForOwnerPause without invoking the successor and without replacing
    /// ActiveStepId with that successor.
    /// </summary>
    public ProvisioningSuccessorAdmissionDecision AdjudicateAndActivate(
        EvbedexMissionSnapshot snapshot,
        EvbedexMissionStepIdentity requestedSuccessor,
        Action activate)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(requestedSuccessor);
        ArgumentNullException.ThrowIfNull(activate);

        // activate runs while the lock is held, so Latch and Clear calls from other threads wait
        // until it returns.
        lock (_admissionSync)
        {
            // Validation runs before the pause check, so an illegal successor throws even while a
            // pause is pending.
            ValidateRequestedSuccessor(snapshot, requestedSuccessor);
            string? predecessor = ResolvePredecessor(snapshot, requestedSuccessor.StepId);

            if (IsOwnerPausePendingUnsafe(snapshot))
            {
                return new(
                    ProvisioningSuccessorAdmissionDisposition.ParkForOwnerPause,
                    predecessor,
                    requestedSuccessor.StepId,
                    $"Owner Pause is pending. {requestedSuccessor.StepId} is the exact legal successor, " +
                    "but it must remain parked with Current=<none>.");
            }

            // If activate throws, no decision is returned and the exception propagates.
            activate();
            return new(
                ProvisioningSuccessorAdmissionDisposition.Admit,
                predecessor,
                requestedSuccessor.StepId,
                $"Registered mission graph and durable cursor admitted {requestedSuccessor.StepId}.");
        }
    }

    /// <summary>
    /// A non-PR ID on either side is ignored, so the graph constrains only PR-to-PR moves. A
    /// predecessor with no entry, such as PR-9130 or PR-9300, has no legal PR successor.
    /// </summary>
    public void ValidateNamedTransition(string predecessorActionId, string successorActionId)
    {
        if (!IsProvisioningAction(predecessorActionId) || !IsProvisioningAction(successorActionId))
        {
            return;
        }

        if (!LegalSuccessors.TryGetValue(predecessorActionId, out HashSet<string>? legal) ||
            !legal.Contains(successorActionId))
        {
            throw new InvalidOperationException(
                $"Illegal Provisioning successor edge {predecessorActionId} -> {successorActionId}. " +
                "Only registered PR mission-graph edges may move the Provisioning cursor.");
        }
    }

    public static bool IsRegisteredEdge(string predecessorActionId, string successorActionId)
        => LegalSuccessors.TryGetValue(predecessorActionId, out HashSet<string>? legal) &&
           legal.Contains(successorActionId);

    public static IReadOnlyCollection<string> GetRegisteredSuccessors(string predecessorActionId)
        => LegalSuccessors.TryGetValue(predecessorActionId, out HashSet<string>? legal)
            ? legal
            : Array.Empty<string>();

    private void ValidateRequestedSuccessor(EvbedexMissionSnapshot snapshot, EvbedexMissionStepIdentity requestedSuccessor)
    {
        if (!IsProvisioningAction(requestedSuccessor.StepId))
        {
            return;
        }

        // When NextStepId is set it is checked first and must match exactly, ignoring case,
        // whatever Current or LastCompleted say.
        if (!string.IsNullOrWhiteSpace(snapshot.NextStepId) &&
            !string.Equals(snapshot.NextStepId, requestedSuccessor.StepId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Durable successor authority admits {snapshot.NextStepId}, but orchestration requested " +
                $"{requestedSuccessor.StepId}. Exact successor authority forbids numbered-action skip/replay.");
        }

        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
        {
            // The runner intentionally pre-resolves the next action after recording that identity,
            // still while the prior owner remains current for short era/evidence writes.  That is
            // not acceptance of the successor; only the registered named transition below may
            // replace Current=<prior> with Current=<successor>.
            if (string.Equals(snapshot.CurrentStepId, requestedSuccessor.StepId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A different PR successor is allowed only over a registered edge from the current
            // owner.
            ValidateNamedTransition(snapshot.CurrentStepId, requestedSuccessor.StepId);
            return;
        }

        // With no current owner, the last completed PR action is the predecessor.
        if (IsProvisioningAction(snapshot.LastCompletedStepId))
        {
            ValidateNamedTransition(snapshot.LastCompletedStepId!, requestedSuccessor.StepId);
            return;
        }

        // With neither a current nor a completed PR owner, PR-0100 is the only legal entry point.
        if (string.Equals(requestedSuccessor.StepId, "PR-0100", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        throw new InvalidOperationException(
            $"Provisioning successor {requestedSuccessor.StepId} has no registered PR predecessor authority. " +
            "Only PR-0100 may enter the Provisioning mission graph without a prior PR owner.");
    }

    private bool IsOwnerPausePendingUnsafe(EvbedexMissionSnapshot snapshot)
        => _ownerPauseIntent ||
           snapshot.PauseRequested ||
           snapshot.Status is EvbedexMissionStatus.PauseRequested or EvbedexMissionStatus.Paused;

    /// <summary>
    /// Returns Current when it differs from the requested step, otherwise LastCompleted, which may
    /// be null.
    /// </summary>
    private static string? ResolvePredecessor(EvbedexMissionSnapshot snapshot, string requestedStepId)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId) &&
            !string.Equals(snapshot.CurrentStepId, requestedStepId, StringComparison.OrdinalIgnoreCase))
        {
            return snapshot.CurrentStepId;
        }

        return snapshot.LastCompletedStepId;
    }

    /// <summary>
    /// The prefix test ignores case, so "pr-0100" counts as a provisioning action.
    /// </summary>
    private static bool IsProvisioningAction(string? actionId)
        => !string.IsNullOrWhiteSpace(actionId) &&
           actionId.StartsWith("PR-", StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> Set(params string[] values)
        => new(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// PR-0190 may go to PR-0200 or straight to PR-0300. PR-1100, PR-1700 and PR-1800 branch the
    /// same way. PR-2900 loops back to PR-1000, and PR-2600 enters the post-provision chain PR-9100
    /// to PR-9130.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> LegalSuccessors =
        new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["PR-0100"] = Set("PR-0190"),
            ["PR-0190"] = Set("PR-0200", "PR-0300"),
            ["PR-0200"] = Set("PR-0210"),
            ["PR-0210"] = Set("PR-0300"),
            ["PR-0300"] = Set("PR-0400"),
            ["PR-0400"] = Set("PR-0500"),
            ["PR-0500"] = Set("PR-1000"),
            ["PR-1000"] = Set("PR-1100"),
            ["PR-1100"] = Set("PR-1200", "PR-1600"),
            ["PR-1200"] = Set("PR-1300"),
            ["PR-1300"] = Set("PR-1400"),
            ["PR-1400"] = Set("PR-1500"),
            ["PR-1500"] = Set("PR-1600"),
            ["PR-1600"] = Set("PR-1700"),
            ["PR-1700"] = Set("PR-1800", "PR-2900"),
            ["PR-1800"] = Set("PR-2400", "PR-2900"),
            ["PR-2400"] = Set("PR-2500"),
            ["PR-2500"] = Set("PR-2600"),
            ["PR-2600"] = Set("PR-9100"),
            ["PR-2900"] = Set("PR-1000"),
            ["PR-9100"] = Set("PR-9110"),
            ["PR-9110"] = Set("PR-9120"),
            ["PR-9120"] = Set("PR-9130"),
            ["PR-9200"] = Set("PR-9205"),
            ["PR-9205"] = Set("PR-9210"),
            ["PR-9210"] = Set("PR-9215"),
            ["PR-9215"] = Set("PR-9220"),
            ["PR-9220"] = Set("PR-9300")
        };
}
