/*
 * Declares the Genesis step status values. They match EvbedexStepStatus in name and order except
 * that Uncertain is absent, so the shared members also have equal numeric values.
 */
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.Engines.Provisioning;
using SyriLio.Platform.Engines.TuneUp;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Mission
{
    public enum GenesisStepStatus
    {
        Pending,
        Ready,
        Running,
        Completed,
        AlreadySatisfied,
        PauseRequested,
        PausedAfter,
        RetryScheduled,
        Failed,
        Skipped,
        Cancelled,
        RolledBack
    }
}
