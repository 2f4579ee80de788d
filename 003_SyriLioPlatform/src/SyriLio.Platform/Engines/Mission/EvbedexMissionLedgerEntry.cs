/*
 * Immutable record of one step event in a mission, written by the ledger store as a single JSON
 * line and also held in a snapshot's recent-entries list. Its properties are init-only, so any
 * change means copying with `with`, as the store does when it rewrites step and route identifiers.
 */
using System;

namespace SyriLio.Platform.Engines.Mission;

public sealed record EvbedexMissionLedgerEntry
{
    /// <summary>
    /// EntryId and CorrelationId each get a new random Guid unless set at construction, and
    /// TimestampUtc takes the construction time, so a default-constructed entry is stamped without
    /// any caller input.
    /// </summary>
    public Guid EntryId { get; init; } = Guid.NewGuid();
    public string MissionId { get; init; } = string.Empty;
    public string ModuleId { get; init; } = string.Empty;
    public string MissionType { get; init; } = string.Empty;
    public string MissionVersion { get; init; } = "1.0";
    public string? SegmentId { get; init; }
    public string? RouteId { get; init; }
    public string StepId { get; init; } = string.Empty;
    public int StepVersion { get; init; } = 1;
    public string StepName { get; init; } = string.Empty;
    public EvbedexStepStatus Status { get; init; }
    public EvbedexSuccessorEligibility SuccessorEligibility { get; init; }
    public string? SuccessorDecision { get; init; }
    public int AttemptNumber { get; init; } = 1;
    public long BootNumber { get; init; }
    public string? ExpectedState { get; init; }
    public string? ObservedState { get; init; }
    public string? Decision { get; init; }
    public string? FailureCode { get; init; }
    public string? FailureDetail { get; init; }
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedUtc { get; init; }
    public DateTimeOffset? CompletedUtc { get; init; }
    public TimeSpan? Duration { get; init; }
    public string? PreviousStepId { get; init; }
    public string? NextStepId { get; init; }
    public Guid CorrelationId { get; init; } = Guid.NewGuid();
}
