/*
 * Declares the evidence states, dependency kinds and priority levels used by driver dependency
 * plans.
 */
namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

public enum DependencyEvidenceState
{
    Verified,
    Inferred,
    Insufficient
}

public enum DriverDependencyKind
{
    Chipset,
    Ethernet,
    WiFi,
    ManagementEngine,
    PlatformSecurityProcessor,
    Storage,
    Usb,
    Bluetooth,
    Audio,
    Graphics,
    Webcam,
    Fingerprint,
    Other
}

/// <summary>
/// Values start at 1, so a zero default matches no named member, and a lower number means higher
/// priority.
/// </summary>
public enum DriverDependencyPriority
{
    Critical = 1,
    Recommended = 2,
    Optional = 3
}
