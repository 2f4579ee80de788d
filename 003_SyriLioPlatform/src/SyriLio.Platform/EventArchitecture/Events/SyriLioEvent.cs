/*
 * Declares the engines an event can be attributed to. Unknown comes first, so an unset value reads
 * as Unknown. Inserting a member mid-list shifts the numeric value of every member after it.
 */
namespace SyriLio.Platform.EventArchitecture.Events;

public enum EngineeringEngine
{
    Unknown,
    Workflow,
    EvbedexMission,
    Telemetry,
    HardwareDiscovery,
    TelemetryDiscovery,
    DriverDiscovery,
    RestorePoint,
    Compatibility,
    ManagedMediaWorkspace,
    SemanticAutomation,
    VerifiedInteraction,
    AssuredDriver,
    DriverDependencyIntelligence,
    Provisioning,
    WindowsSetup,
    Recovery,
    System,
    Security,
    Licensing,
    DriveAwareness,
    HardwareTruth,
    Platform,
    Evbedex,
    Assessment,
    DriverTruth,
    HostUiEvidence,
    PrivacyAction
}
