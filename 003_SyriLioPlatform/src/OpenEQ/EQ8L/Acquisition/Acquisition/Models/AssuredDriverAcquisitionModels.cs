namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;

public enum AdeAcquisitionState
{
    NotStarted,
    InProgress,
    Ready,
    Partial,
    Failed
}

public enum AdePackageSource
{
    WindowsDriverStore,
    Oem,
    ComponentVendor,
    Microsoft,
    DriverIntelligenceRepository
}
