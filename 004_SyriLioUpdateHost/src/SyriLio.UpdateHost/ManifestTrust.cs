/*
 * Defines the signed update manifest format and the checks a manifest must pass before a package
 * may be downloaded. The server response is an envelope whose Base64 payload is checked against
 * the built-in release key before the payload is parsed. TryVerifyEnvelope then checks the
 * payload's shape. TryAuthorizeInstall is a second step for a verified payload: it compares the
 * payload with the requested release id, the installed version, this machine's architecture and OS
 * build, the rollout, and a fixed package location, and yields the package URI. Each step reports
 * only its first failure as rejection text.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SyriLio.UpdateHost;

/// <summary>
/// Every property is JsonRequired, so a missing one makes deserialization throw JsonException,
/// which TryVerifyEnvelope turns into a rejection.
/// </summary>
internal sealed class UpdateManifestEnvelope
{
    [JsonRequired]
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; }

    [JsonRequired]
    [JsonPropertyName("payloadBase64")]
    public string PayloadBase64 { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("manifestSignature")]
    public string ManifestSignature { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("signatureAlgorithm")]
    public string SignatureAlgorithm { get; set; } = string.Empty;
}

/// <summary>
/// Because each property is JsonRequired, the initial values below never survive deserialization;
/// they apply only to instances built in code.
/// </summary>
internal sealed class UpdateManifestPayload
{
    [JsonRequired]
    [JsonPropertyName("releaseId")]
    public string ReleaseId { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("publishedUtc")]
    public DateTimeOffset PublishedUtc { get; set; }

    [JsonRequired]
    [JsonPropertyName("minimumCurrentVersion")]
    public string MinimumCurrentVersion { get; set; } = "1.0.0";

    /// <summary>
    /// An empty list lets any installed version through the allowed-versions check in
    /// TryAuthorizeInstall.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("allowedCurrentVersions")]
    public string[] AllowedCurrentVersions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Zero or less turns off the OS build check in TryAuthorizeInstall.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("minimumOsBuild")]
    public int MinimumOsBuild { get; set; }

    [JsonRequired]
    [JsonPropertyName("architecture")]
    public string Architecture { get; set; } = "x64";

    [JsonRequired]
    [JsonPropertyName("packageUrl")]
    public string PackageUrl { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("packageSize")]
    public long PackageSize { get; set; }

    [JsonRequired]
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("signingCertificateThumbprint")]
    public string SigningCertificateThumbprint { get; set; } = string.Empty;

    [JsonRequired]
    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonRequired]
    [JsonPropertyName("restartRequired")]
    public bool RestartRequired { get; set; }

    /// <summary>
    /// The shape check accepts 1 to 100, but TryAuthorizeInstall accepts only exactly 100.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("rolloutPercent")]
    public int RolloutPercent { get; set; } = 100;

    [JsonRequired]
    [JsonPropertyName("rollbackSupported")]
    public bool RollbackSupported { get; set; }

    [JsonRequired]
    [JsonPropertyName("releaseNotes")]
    public string[] ReleaseNotes { get; set; } = Array.Empty<string>();
}

internal static class ManifestTrust
{
    public const int SchemaVersion = 1;
    public const string StableChannel = "stable";
    /// <summary>
    /// The base address comes from an environment variable, with a built-in fallback. Trailing
    /// slashes are trimmed so the joined path has a single slash. An unparsable value makes this
    /// type's static initialization throw.
    /// </summary>
    public static readonly Uri ManifestEndpoint = new(
        (Environment.GetEnvironmentVariable("SYRILIO_API_BASE_URL") ?? "https://api.pelralor.com").TrimEnd('/') + "/api/platform/updates/manifest",
        UriKind.Absolute);
    /// <summary>
    /// Property names must match exactly, and unknown members fail deserialization, so any extra
    /// field in the envelope or the payload causes a rejection.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static Uri BuildManifestRequestUri(string currentVersion)
    {
        // Same mapping as in TryAuthorizeInstall, so the architecture sent in the request matches
        // the one checked later. Unlisted values fall back to the lowercased enum name.
        var architecture = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        // Each text value is escaped, so "1.2.0-beta+5" is sent as "1.2.0-beta%2B5"; the OS build
        // is numeric and needs no escaping.
        var query =
            $"channel={Uri.EscapeDataString(StableChannel)}" +
            $"&currentVersion={Uri.EscapeDataString(currentVersion)}" +
            $"&architecture={Uri.EscapeDataString(architecture)}" +
            $"&osBuild={Environment.OSVersion.Version.Build}";
        return new Uri(ManifestEndpoint + "?" + query, UriKind.Absolute);
    }

    public static bool TryVerifyEnvelope(string envelopeJson, out UpdateManifestPayload? manifest, out string rejection)
    {
        manifest = null;
        rejection = string.Empty;
        UpdateManifestEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<UpdateManifestEnvelope>(envelopeJson, Json);
        }
        catch (JsonException exception)
        {
            rejection = "Manifest envelope JSON is invalid. " + exception.Message;
            return false;
        }

        // Deserialize returns null for a literal JSON null. The schema version is checked before
        // anything that depends on the envelope format.
        if (envelope is null || envelope.SchemaVersion != SchemaVersion)
        {
            rejection = $"Manifest schema is not supported. Expected={SchemaVersion}; Actual={envelope?.SchemaVersion.ToString() ?? "<missing>"}.";
            return false;
        }

        // The label must equal the release authority's label exactly, including case.
        if (!string.Equals(envelope.SignatureAlgorithm, ReleaseAuthority.SignatureAlgorithm, StringComparison.Ordinal))
        {
            rejection = $"Manifest signature algorithm '{envelope.SignatureAlgorithm}' is not approved.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            // The signature covers these raw payload bytes, not a reserialized form, so both
            // values are decoded before verification.
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            signature = Convert.FromBase64String(envelope.ManifestSignature);
        }
        catch (FormatException exception)
        {
            rejection = "Manifest envelope Base64 is invalid. " + exception.Message;
            return false;
        }

        try
        {
            using var verifier = ReleaseAuthority.CreateVerifier();
            // Verifies RSA-PSS over a SHA-256 digest of the payload bytes with the embedded public
            // key.
            if (!verifier.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                rejection = "Manifest signature verification failed for release authority " + ReleaseAuthority.KeyId + ".";
                return false;
            }
        }
        catch (CryptographicException exception)
        {
            rejection = "Manifest release-authority verification failed closed. " + exception.Message;
            return false;
        }

        try
        {
            // The payload is parsed only after its signature checks out, and it is parsed from the
            // same bytes that were verified.
            manifest = JsonSerializer.Deserialize<UpdateManifestPayload>(payloadBytes, Json);
        }
        catch (JsonException exception)
        {
            rejection = "Signed manifest payload JSON is invalid. " + exception.Message;
            return false;
        }

        if (manifest is null)
        {
            rejection = "Signed manifest payload is missing.";
            return false;
        }

        // The shape check decides the final result; on a shape failure the manifest out value is
        // still set, so callers must rely on the return value.
        return TryValidateShape(manifest, out rejection);
    }

    public static bool TryAuthorizeInstall(
        UpdateManifestPayload manifest,
        string expectedReleaseId,
        string currentVersion,
        out Uri? packageUri,
        out string rejection)
    {
        packageUri = null;
        rejection = string.Empty;
        // Same pattern as the shape check: a letter or digit, then up to 127 of letters, digits,
        // '.', '_' or '-'. A null id becomes empty and fails.
        if (!Regex.IsMatch(expectedReleaseId ?? string.Empty, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant))
        {
            rejection = "Requested releaseId is malformed.";
            return false;
        }

        // Exact ordinal match, so ids that differ only in case are rejected.
        if (!string.Equals(manifest.ReleaseId, expectedReleaseId, StringComparison.Ordinal))
        {
            rejection = "Current signed release authority does not name requested release " + expectedReleaseId + ".";
            return false;
        }

        // Case-insensitive here, so "Stable" passes.
        if (!string.Equals(manifest.Channel, StableChannel, StringComparison.OrdinalIgnoreCase))
        {
            rejection = "Signed release channel '" + manifest.Channel + "' is not stable.";
            return false;
        }

        // Any of the three versions failing to parse produces the same single rejection.
        if (!SemanticVersion.TryParse(currentVersion, out var current) ||
            !SemanticVersion.TryParse(manifest.Version, out var target) ||
            !SemanticVersion.TryParse(manifest.MinimumCurrentVersion, out var minimumCurrent))
        {
            rejection = "Signed release semantic version truth could not be evaluated.";
            return false;
        }

        // The release must be strictly newer. A target of 1.4.0 against an installed 1.4.0
        // compares as 0 and is rejected, while 1.4.0 against 1.4.0-rc.1 compares as 1 and passes.
        if (target.CompareTo(current) <= 0)
        {
            rejection = $"Signed release {manifest.Version} is not newer than installed SyriLio {currentVersion}.";
            return false;
        }

        // An installed version equal to the minimum is accepted; only a lower one is rejected.
        if (current.CompareTo(minimumCurrent) < 0)
        {
            rejection = $"Direct update requires at least SyriLio {manifest.MinimumCurrentVersion}; installed={currentVersion}.";
            return false;
        }

        // This is a case-insensitive string match, not a version compare, so an installed "1.2.0"
        // does not match a listed "1.2.0+b1".
        if (manifest.AllowedCurrentVersions is { Length: > 0 } &&
            !manifest.AllowedCurrentVersions.Contains(currentVersion, StringComparer.OrdinalIgnoreCase))
        {
            rejection = $"Signed release {manifest.Version} does not authorize installed parent {currentVersion}.";
            return false;
        }

        // Same mapping as BuildManifestRequestUri, keeping the request and this check consistent.
        var machineArchitecture = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        if (!string.Equals(manifest.Architecture, machineArchitecture, StringComparison.OrdinalIgnoreCase))
        {
            rejection = $"Signed release architecture {manifest.Architecture} does not match this machine ({machineArchitecture}).";
            return false;
        }

        var currentBuild = Environment.OSVersion.Version.Build;
        if (manifest.MinimumOsBuild > 0 && currentBuild < manifest.MinimumOsBuild)
        {
            rejection = $"Signed release requires Windows build {manifest.MinimumOsBuild} or later; current={currentBuild}.";
            return false;
        }

        // Partial rollouts pass the shape check but are refused here.
        if (manifest.RolloutPercent != 100)
        {
            rejection = $"MVP UpdateHost refuses partial rollout authority ({manifest.RolloutPercent}%).";
            return false;
        }

        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageCandidate))
        {
            rejection = "Signed packageUrl is invalid.";
            return false;
        }

        // The path is built from the requested id, so releaseId "r-1.2" must map to
        // ".../packages/r-1.2". Scheme, fixed host, exact path (compared with case) and an empty
        // query and fragment must all hold.
        var expectedPath = "/api/platform/updates/packages/" + expectedReleaseId;
        if (!string.Equals(packageCandidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(packageCandidate.Host, "api.pelralor.com", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(packageCandidate.AbsolutePath, expectedPath, StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(packageCandidate.Query) ||
            !string.IsNullOrEmpty(packageCandidate.Fragment))
        {
            rejection = "Signed packageUrl does not match the controlled api.pelralor.com package endpoint.";
            return false;
        }

        // Set only on full success; every rejection leaves it null.
        packageUri = packageCandidate;
        return true;
    }

    private static bool TryValidateShape(UpdateManifestPayload manifest, out string rejection)
    {
        rejection = string.Empty;
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(manifest.ReleaseId) ||
            string.IsNullOrWhiteSpace(manifest.Version) ||
            string.IsNullOrWhiteSpace(manifest.Channel))
        {
            rejection = "Signed manifest is missing releaseId, version, or channel.";
            return false;
        }

        if (!Regex.IsMatch(
                manifest.ReleaseId,
                @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$",
                RegexOptions.CultureInvariant))
        {
            rejection = "Signed manifest releaseId is malformed.";
            return false;
        }

        // These versions are parsed only to prove they are valid; the parsed values are discarded.
        if (!SemanticVersion.TryParse(manifest.Version, out _) ||
            !SemanticVersion.TryParse(manifest.MinimumCurrentVersion, out _))
        {
            rejection = "Signed manifest contains invalid semantic version fields.";
            return false;
        }

        // Size must be positive, and sha256 must be exactly 64 hex characters in any case. The
        // thumbprint, once stripped of non-hex characters, must be exactly 40 hex digits.
        if (manifest.PackageSize <= 0 ||
            !Regex.IsMatch(manifest.Sha256 ?? string.Empty, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant) ||
            !Regex.IsMatch(NormalizeThumbprint(manifest.SigningCertificateThumbprint), "^[0-9A-F]{40}$", RegexOptions.CultureInvariant))
        {
            rejection = "Signed manifest package identity is incomplete or malformed.";
            return false;
        }

        if (manifest.RolloutPercent is < 1 or > 100)
        {
            rejection = "Signed manifest rolloutPercent must be between 1 and 100.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes every character that is not a hex digit and uppercases the rest; null gives an empty
    /// string.
    /// </summary>
    public static string NormalizeThumbprint(string? value)
        => Regex.Replace(value ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
}
