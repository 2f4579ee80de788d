/*
 * Mutable mission state that the ledger store saves whole as indented JSON and reloads, holding
 * the step cursor (current, last completed, next), the last terminal step's outcome, timing
 * fields, the boot number and a list of recent ledger entries. On load, provisioning snapshots
 * have their cursor and entry step identifiers rewritten in place to the canonical PR form.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.Engines.Mission;

public sealed class EvbedexMissionSnapshot
{
    public string? MissionId { get; set; }
    public string? ModuleId { get; set; }
    public string? MissionType { get; set; }
    public string MissionVersion { get; set; } = "1.0";
    public EvbedexMissionStatus Status { get; set; }
    public string? CurrentStepId { get; set; }
    public string? CurrentStepName { get; set; }
    public string? CurrentSegmentId { get; set; }
    public string? CurrentRouteId { get; set; }
    public int CurrentAttemptNumber { get; set; } = 1;
    public string? LastCompletedStepId { get; set; }
    public string? LastTerminalStepId { get; set; }
    public EvbedexStepStatus? LastTerminalStepStatus { get; set; }
    public EvbedexSuccessorEligibility LastTerminalSuccessorEligibility { get; set; }
    public string? LastTerminalSuccessorDecision { get; set; }
    public string? NextStepId { get; set; }
    public DateTimeOffset? MissionStartedUtc { get; set; }
    public DateTimeOffset? StepStartedUtc { get; set; }
    public DateTimeOffset? LastUpdatedUtc { get; set; }
    public long BootNumber { get; set; }
    public bool PauseRequested { get; set; }
    public List<EvbedexMissionLedgerEntry> RecentEntries { get; set; } = new();
}
