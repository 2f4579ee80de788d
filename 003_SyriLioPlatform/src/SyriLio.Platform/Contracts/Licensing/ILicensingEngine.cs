/*
 * Licensing contracts: an engine that holds and restores the current license and activates keys, a
 * fingerprint provider, and an API client that activates a key against a fingerprint.
 */
namespace SyriLio.Platform.Contracts.Licensing;

public enum LicenseTier
{
    /// <summary>
    /// Tiers start at 1, so default(LicenseTier) is 0, which matches no named tier.
    /// </summary>
    Tier1 = 1,
    Tier2 = 2,
    Tier3 = 3,
    Tier4 = 4,
}

public interface ILicensingEngine
{
    LicenseInfo CurrentLicense { get; }

    bool IsAuthorized { get; }

    void Restore(LicenseInfo license);

    Task<LicenseActivationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default);
}

public interface ILicenseFingerprintProvider
{
    ValueTask<LicenseFingerprint> GetFingerprintAsync(CancellationToken cancellationToken = default);
}

public interface ILicenseApiClient
{
    Task<LicenseActivationResult> ActivateAsync(string licenseKey, LicenseFingerprint fingerprint, CancellationToken cancellationToken = default);
}
