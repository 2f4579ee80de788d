/*
 * Holds a mission's mutable state, which the ledger store serializes whole as the snapshot file.
 * It tracks the current step, segment and route, the attempt count, timings, the boot number, a
 * pause flag and recent ledger entries. The defaults of version "1.0" and attempt 1 are what a
 * load returns when no usable file exists.
 */
namespace SyriLio.Platform.Engines.Mission;

public sealed class GenesisMissionSnapshot
{
    public string MissionId { get; set; }

    public string ModuleId { get; set; }

    public string MissionType { get; set; }

    public string MissionVersion { get; set; } = "1.0";

    public GenesisMissionStatus Status { get; set; }

    public string CurrentStepId { get; set; }

    public string CurrentStepName { get; set; }

    public string CurrentSegmentId { get; set; }

    public string CurrentRouteId { get; set; }

    public string LastCompletedStepId { get; set; }

    public string NextStepId { get; set; }

    public int CurrentAttemptNumber { get; set; } = 1;

    public DateTimeOffset? MissionStartedUtc { get; set; }

    public DateTimeOffset? StepStartedUtc { get; set; }

    public DateTimeOffset? LastUpdatedUtc { get; set; }

    public long BootNumber { get; set; }

    public bool PauseRequested { get; set; }

    public List<GenesisMissionLedgerEntry> RecentEntries { get; set; } = [];
}
