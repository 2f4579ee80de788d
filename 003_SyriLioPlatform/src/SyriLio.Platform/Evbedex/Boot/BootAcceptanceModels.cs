/*
 * Declares the vocabularies of boot acceptance: overall disposition, bookmark and mission-identity
 * checks, machine classification, resume-task requirement, and boot stages. Each enum's first
 * member, such as NotEvaluated, NotRequired or None, is the value an unset field holds.
 */
namespace SyriLio.Platform.Evbedex.Boot;

public enum BootAcceptanceDisposition
{
    NotEvaluated,
    VerifiedReady,
    ReadyWithDegradedNonBlockingCoverage,
    HoldInsufficientEvidence,
    ConflictingEvidence,
    Failed
}

public enum BootBookmarkDisposition
{
    NotRequired,
    Verified,
    Missing,
    Conflict
}

public enum BootMachineClassification
{
    NotEvaluated,
    OrdinaryPreProvisionMachine,
    ActiveSyriLioProvisioningMission,
    SealedSyriLioProvisioningMission,
    Windows11WithUnprovenSyriLioProvenance,
    Uncertain,
    ConflictingEvidence
}

public enum BootMissionIdentityDisposition
{
    None,
    Consistent,
    Conflict
}

public enum BootResumeTaskRequirement
{
    NotRequired,
    Advisory,
    Required
}

/// <summary>
/// Values rise in declaration order from Starting (0) to Ready (10), so comparisons between stages
/// follow this list.
/// </summary>
public enum EvbedexBootStage
{
    Starting,
    EventArchitecture,
    Interpretation,
    DriveAwareness,
    Telemetry,
    InstrumentationDiscovery,
    HardwareTruth,
    DriverTruth,
    DriverDependencyIntelligence,
    Workspace,
    Ready
}
