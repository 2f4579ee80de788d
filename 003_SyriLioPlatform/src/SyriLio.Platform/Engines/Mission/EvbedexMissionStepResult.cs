using System;

namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// A raw atomic operation may only return a definitive terminal outcome:
/// Completed, AlreadySatisfied, Skipped, Cancelled, Failed, or Uncertain.
/// Do not encode middle-state narration as a boolean.
/// </summary>
public sealed record EvbedexMissionStepResult
{
    /// <summary>The actual observed result. Deliberately has no boolean-only accessor.</summary>
    public EvbedexStepStatus Status { get; }

    /// <summary>Human-readable evidence proving why this status was assigned.</summary>
    public string Detail { get; }

    /// <summary>Whether this result itself grants automatic successor authority.</summary>
    public EvbedexSuccessorEligibility SuccessorEligibility { get; }

    /// <summary>Why the result is or is not eligible to assist successor selection.</summary>
    public string SuccessorDecision { get; }

    /// <summary>Convenience read for the executor's successor gate.</summary>
    public bool SuccessorEligible => SuccessorEligibility == EvbedexSuccessorEligibility.Eligible;

    /// <summary>
    /// Private so results come only from the factories below, each of which pairs its status with a
    /// fixed successor eligibility.
    /// </summary>
    private EvbedexMissionStepResult(
        EvbedexStepStatus status,
        string? detail,
        EvbedexSuccessorEligibility successorEligibility,
        string? successorDecision)
    {
        // Any other EvbedexStepStatus value is rejected here, so a result can never carry a
        // non-terminal status.
        if (status is not (EvbedexStepStatus.Completed
            or EvbedexStepStatus.AlreadySatisfied
            or EvbedexStepStatus.Skipped
            or EvbedexStepStatus.Cancelled
            or EvbedexStepStatus.Failed
            or EvbedexStepStatus.Uncertain))
            throw new ArgumentOutOfRangeException(nameof(status), status, "An atomic operation must return a definitive terminal outcome.");

        // Failed, Cancelled and Uncertain must be NotEligible, whatever the caller passes.
        if (status is EvbedexStepStatus.Failed or EvbedexStepStatus.Cancelled or EvbedexStepStatus.Uncertain
            && successorEligibility != EvbedexSuccessorEligibility.NotEligible)
            throw new ArgumentException($"{status} may never grant automatic successor authority.", nameof(successorEligibility));

        // Completed and AlreadySatisfied must be Eligible. Skipped is not constrained here; only
        // its factory fixes its eligibility.
        if (status is EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied
            && successorEligibility != EvbedexSuccessorEligibility.Eligible)
            throw new ArgumentException($"{status} must carry an explicit successor-eligible verdict.", nameof(successorEligibility));

        Status = status;
        // A blank or whitespace detail is replaced by a default; otherwise it is trimmed. Detail
        // is therefore never null or blank.
        Detail = string.IsNullOrWhiteSpace(detail) ? "Atomic operation returned a definitive outcome." : detail.Trim();
        SuccessorEligibility = successorEligibility;
        SuccessorDecision = string.IsNullOrWhiteSpace(successorDecision)
            ? "No successor decision supplied."
            : successorDecision.Trim();
    }

    public static EvbedexMissionStepResult Completed(string detail) =>
        new(EvbedexStepStatus.Completed, detail,
            EvbedexSuccessorEligibility.Eligible,
            "Acceptance contract satisfied; terminal completion may serve as the verified predecessor for a legal successor.");

    public static EvbedexMissionStepResult AlreadySatisfied(string detail) =>
        new(EvbedexStepStatus.AlreadySatisfied, detail,
            EvbedexSuccessorEligibility.Eligible,
            "Present deterministic evidence proves the required state already exists; legal successor may be admitted.");

    /// <summary>
    /// Skipped is always Eligible, so the caller must state why a successor may still be admitted.
    /// </summary>
    public static EvbedexMissionStepResult Skipped(string detail, string successorDecision)
    {
        // A whitespace-only decision is rejected here rather than defaulted as the constructor
        // would do.
        if (string.IsNullOrWhiteSpace(successorDecision))
            throw new ArgumentException("Skipped requires an explicit successor-admission decision.", nameof(successorDecision));

        return new(EvbedexStepStatus.Skipped, detail,
            EvbedexSuccessorEligibility.Eligible,
            successorDecision);
    }

    public static EvbedexMissionStepResult Failed(string detail) =>
        new(EvbedexStepStatus.Failed, detail,
            EvbedexSuccessorEligibility.NotEligible,
            "Acceptance contract was not satisfied; failure is terminal and grants no successor authority.");

    public static EvbedexMissionStepResult Cancelled(string detail) =>
        new(EvbedexStepStatus.Cancelled, detail,
            EvbedexSuccessorEligibility.NotEligible,
            "Cancelled is terminal but does not become the completed predecessor and grants no automatic successor authority.");

    // Durable middle state: deliberately not success, grants no successor authority and
    // requires explicit reconciliation.
    public static EvbedexMissionStepResult Uncertain(string detail) =>
        new(EvbedexStepStatus.Uncertain, detail,
            EvbedexSuccessorEligibility.NotEligible,
            "Reality did not prove success or failure. Uncertain is terminal for this attempt, grants no successor authority, and requires explicit reconciliation.");
}
