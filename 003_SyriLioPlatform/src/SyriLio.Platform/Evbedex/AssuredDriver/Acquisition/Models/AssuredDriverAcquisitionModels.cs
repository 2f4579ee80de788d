namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;

/// <summary>
/// AcquireAsync sets Failed when there are no jobs or none validate, Partial when some validate,
/// and Ready when all do.
/// </summary>
public enum AdeAcquisitionState
{
    NotStarted,
    InProgress,
    Ready,
    Partial,
    Failed
}

/// <summary>
/// Results built in AdeAcquisitionService record WindowsDriverStore.
/// </summary>
public enum AdePackageSource
{
    WindowsDriverStore,
    Oem,
    ComponentVendor,
    Microsoft,
    DriverIntelligenceRepository
}

/// <summary>One hashed file of an exported Driver Store package, relative to its vault folder.</summary>
public sealed record AdeFileHash(string RelativePath, long Length, string Sha256);

/// <summary>One Driver Store package exported into the Driver Vault, with its validation evidence.</summary>
public sealed record AdePackageResult(
    Guid PackageId,
    Guid DependencyId,
    SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models.DriverDependencyKind Kind,
    string DeviceName,
    string Manufacturer,
    string HardwareId,
    string InfName,
    string DriverVersion,
    AdePackageSource Source,
    string VaultPath,
    bool Exported,
    bool InfPresent,
    bool CatalogPresent,
    bool SignatureEvidencePresent,
    bool HashManifestCreated,
    bool Validated,
    string Message,
    IReadOnlyList<AdeFileHash> Files);
