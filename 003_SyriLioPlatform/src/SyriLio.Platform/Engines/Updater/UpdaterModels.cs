using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SyriLio.Platform.Engines.Updater;

/// <summary>Result of one update-availability check.</summary>
public sealed record UpdateAvailabilitySnapshot(
    UpdateAvailabilityDisposition Disposition,
    string InstalledVersion,
    string? TargetVersion,
    string? ReleaseId,
    DateTimeOffset? PublishedUtc,
    long? PackageSize,
    bool RestartRequired,
    IReadOnlyList<string> ReleaseNotes,
    DateTimeOffset? CheckedUtc,
    string Detail)
{
    public static UpdateAvailabilitySnapshot NotChecked(string installedVersion) =>
        new(UpdateAvailabilityDisposition.Unknown, installedVersion, null, null, null, null, false, Array.Empty<string>(), null,
            "SyriLio has not checked for updates in this session.");
}

/// <summary>Semantic version order (pre-releases before their release), as the UpdateHost applies it.</summary>
public sealed class UpdaterSemanticVersion : IComparable<UpdaterSemanticVersion>
{
    private UpdaterSemanticVersion(int major, int minor, int patch, string? preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        PreRelease = preRelease;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? PreRelease { get; }

    public static bool TryParse(string? value, out UpdaterSemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var withoutBuild = value.Trim().Split('+', 2)[0];
        var preReleaseSeparator = withoutBuild.Split('-', 2);
        var coreParts = preReleaseSeparator[0].Split('.');
        if (coreParts.Length != 3 ||
            !int.TryParse(coreParts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(coreParts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(coreParts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var patch))
            return false;

        var preRelease = preReleaseSeparator.Length == 2 && !string.IsNullOrWhiteSpace(preReleaseSeparator[1])
            ? preReleaseSeparator[1]
            : null;
        version = new UpdaterSemanticVersion(major, minor, patch, preRelease);
        return true;
    }

    public int CompareTo(UpdaterSemanticVersion? other)
    {
        if (other is null)
            return 1;

        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0)
            return result;

        // A release ranks above any of its pre-releases.
        if (PreRelease is null || other.PreRelease is null)
            return PreRelease is null ? (other.PreRelease is null ? 0 : 1) : -1;

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var leftIsNumber = int.TryParse(left[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var leftNumber);
            var rightIsNumber = int.TryParse(right[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var rightNumber);
            var compared = leftIsNumber && rightIsNumber
                ? leftNumber.CompareTo(rightNumber)
                : leftIsNumber != rightIsNumber
                    ? (leftIsNumber ? -1 : 1)
                    : string.Compare(left[index], right[index], StringComparison.Ordinal);
            if (compared != 0)
                return compared;
        }

        return left.Length.CompareTo(right.Length);
    }
}

/// <summary>The built-in release authority (key PROD-V2-9D4B9476), the only trust anchor of a manifest.</summary>
public static class UpdaterReleaseAuthority
{
    private const string PublicKeyModulusBase64 =
        "5GQ7ZBsDRXuhRPPH/x8dkJY25t6JiEI8+bjtDVZCGksWYJP3eGzIuCVn5K1pdvO54n3/esh825NzVZzHIP7r3xbsLga+k45gNee8tZBKdrDR2yOiR5eBvuuppp8NJ9ulmEYQ9zmRTZUTpFm2AzhVYRxOiu95Oi/pLRcZcjiGoF5x4GASfF4Z++V2KviRhKg1unxG5qW3fOjaPBYEzUMaxmRTafNrzwRP0shy1qKdZ0jxBru5wMKSoAK9Hrc9i3IMyOrrzDkh3lrBiHN3VVR6QtjS+LRj8iO6etJ8wR7FmvHqq62B3UuzVNkd8qBoNWP/VFGeD0kNJ3fbJKXCm2wKyM3lTsfMJPal/pL5iGnradd2m7nTO559yBqbJ6OIt7NrhLW6L1IJ6Ix7J4avgKwH10+G+KB3SEK9qLOH3MeILv6y7LnmkPfBS5+U4eCD161XMmB8tUzN7jbbrZV7+3Tgle9cg+9o72e91ZLUtg687F+WedlOCBpogRFaQBuMjmtptuZsIXX/Rjapi4WcTPVzMPsMo6AYpET+1UYUXtEseDQxuqjr097QQ0/rLckZi24Kn/INjWs7YpluAslK3cLd7L1eqgWvAaIBgSGjxzvmUMJ2s8ZcRH4uAn/yCnijsdVgz2VunwjlNrjIWrz5G6c8MqkCux35txYgtbkdMd4zl6E=";

    public static RSA CreateVerifier()
    {
        var rsa = RSA.Create();
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
            Exponent = Convert.FromBase64String("AQAB")
        });
        return rsa;
    }
}

public sealed class UpdateManifestEnvelope
{
    [JsonRequired, JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
    [JsonRequired, JsonPropertyName("payloadBase64")] public string PayloadBase64 { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("manifestSignature")] public string ManifestSignature { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("signatureAlgorithm")] public string SignatureAlgorithm { get; set; } = string.Empty;
}

public sealed class UpdateManifestPayload
{
    [JsonRequired, JsonPropertyName("releaseId")] public string ReleaseId { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("publishedUtc")] public DateTimeOffset PublishedUtc { get; set; }
    [JsonRequired, JsonPropertyName("minimumCurrentVersion")] public string MinimumCurrentVersion { get; set; } = "1.0.0";
    [JsonRequired, JsonPropertyName("allowedCurrentVersions")] public string[] AllowedCurrentVersions { get; set; } = Array.Empty<string>();
    [JsonRequired, JsonPropertyName("minimumOsBuild")] public int MinimumOsBuild { get; set; }
    [JsonRequired, JsonPropertyName("architecture")] public string Architecture { get; set; } = "x64";
    [JsonRequired, JsonPropertyName("packageUrl")] public string PackageUrl { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("packageSize")] public long PackageSize { get; set; }
    [JsonRequired, JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("signingCertificateThumbprint")] public string SigningCertificateThumbprint { get; set; } = string.Empty;
    [JsonRequired, JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonRequired, JsonPropertyName("restartRequired")] public bool RestartRequired { get; set; }
    [JsonRequired, JsonPropertyName("rolloutPercent")] public int RolloutPercent { get; set; } = 100;
    [JsonRequired, JsonPropertyName("rollbackSupported")] public bool RollbackSupported { get; set; }
    [JsonRequired, JsonPropertyName("releaseNotes")] public string[]? ReleaseNotes { get; set; }
}

/// <summary>Hands an available release to SyriLio.UpdateHost.exe beside this Platform.</summary>
public static class UpdaterHostLauncher
{
    public static bool TryLaunch(UpdateAvailabilitySnapshot snapshot, out string detail)
    {
        var platformExe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SyriLio.Platform.exe");
        if (string.IsNullOrWhiteSpace(snapshot.ReleaseId))
        {
            detail = "No verified release is ready to install.";
            return false;
        }

        var updateHost = Path.Combine(Path.GetDirectoryName(platformExe)!, "SyriLio.UpdateHost.exe");
        if (!File.Exists(updateHost))
        {
            detail = "SyriLio.UpdateHost.exe is missing beside SyriLio. Reinstall SyriLio to restore the updater.";
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(updateHost)
            {
                Arguments = $"--release-id {snapshot.ReleaseId} --current-version {snapshot.InstalledVersion} --platform-exe \"{platformExe}\"",
                UseShellExecute = false
            });
            detail = process is null
                ? "SyriLio.UpdateHost.exe did not start."
                : $"UpdateHost started for SyriLio {snapshot.TargetVersion} ({snapshot.ReleaseId}).";
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            detail = "SyriLio.UpdateHost.exe could not be started. " + exception.Message;
            return false;
        }
    }
}
