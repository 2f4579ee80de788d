/*
 * Defines the license data shapes. LicenseInfo starts from init-only defaults (empty strings,
 * product "SyriLio", major version 1, Tier1, status "Unactivated", no timestamps). The fingerprint
 * record pairs a version and hardware hash with its named components, and the activation result
 * wraps an authorization outcome.
 */
namespace SyriLio.Platform.Contracts.Licensing;

public sealed class LicenseInfo
{
    public string LicenseKey { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    public string Product { get; init; } = "SyriLio";
    public int MajorVersion { get; init; } = 1;
    public LicenseTier Tier { get; init; } = LicenseTier.Tier1;
    public IReadOnlyList<string> LicensedModules { get; init; } =
        Array.Empty<string>();
    public string HardwareHash { get; init; } = string.Empty;
    public string FingerprintVersion { get; init; } = string.Empty;
    public string Status { get; init; } = "Unactivated";
    public DateTimeOffset? ActivatedAt { get; init; }
    public DateTimeOffset? LastValidatedAt { get; init; }
}

public sealed record LicenseFingerprint(
    string Version,
    string HardwareHash,
    IReadOnlyDictionary<string, string> Components);

public sealed class LicenseActivationResult
{
    public bool IsAuthorized { get; init; }
    /// <summary>
    /// This can be null, for example when authorization did not produce a license.
    /// </summary>
    public LicenseInfo? License { get; init; }
    public string FailureCode { get; init; }
    public string Message { get; init; } = string.Empty;
}
