/*
 * Declares who acted in a Systory event and which lifecycle state it records.
 */
namespace SyriLio.Platform.EventArchitecture.Events;

public enum SystoryActor
{
    Unknown,
    Owner,
    Evbedex,
    System,
    Support,
    ExternalProcess
}

public enum SystoryLifecycleState
{
    Requested,
    Started,
    Completed,
    Verified,
    Degraded,
    Failed,
    Preserved,
    Skipped,
    Unavailable
}
