/*
 * Reads the Windows product name and build number from the HKLM CurrentVersion registry key. It
 * falls back to Environment.OSVersion when the key is missing, lacks a usable name or build, or
 * throws. Source records which path produced the evidence, and only registry evidence with a
 * positive build and a non-blank name counts as strongly verified. Build thresholds then classify
 * the system: the Windows 11 family, or a Windows 10 candidate.
 */
using System;

namespace SyriLio.Platform.Evbedex.Continuity;

public sealed record CurrentWindowsIdentityEvidence(
    string ProductName,
    int BuildNumber,
    string BuildText,
    CurrentWindowsIdentityEvidenceSource Source,
    string Detail
)
{
    public bool StronglyVerified => Source == CurrentWindowsIdentityEvidenceSource.RegistryCurrentVersion && BuildNumber > 0 && !string.IsNullOrWhiteSpace(ProductName);
    public bool IsWindows11BuildFamily => BuildNumber >= 22000;
    /// <summary>
    /// Needs both the build range and the name text: build 19045 with "Windows 10 Pro" qualifies,
    /// but the same build with any other product name does not.
    /// </summary>
    public bool IsSupportedWindows10Candidate => BuildNumber >= 10_240 && BuildNumber < 22_000 && ProductName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase);
}

public static class CurrentWindowsIdentityProbe
{
    public static CurrentWindowsIdentityEvidence Observe()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is not null)
            {
                var productName = key.GetValue("ProductName")?.ToString()?.Trim() ?? string.Empty;
                // CurrentBuild is read only when CurrentBuildNumber is absent; an empty
                // CurrentBuildNumber does not fall through and later fails to parse.
                var buildText = key.GetValue("CurrentBuildNumber")?.ToString()?.Trim() ?? key.GetValue("CurrentBuild")?.ToString()?.Trim() ?? string.Empty;
                // A build that does not parse or is zero leaves the method and sends it to the
                // fallback below.
                if (!string.IsNullOrWhiteSpace(productName) && int.TryParse(buildText, out var build) && build > 0)
                    return new CurrentWindowsIdentityEvidence(productName, build, buildText, CurrentWindowsIdentityEvidenceSource.RegistryCurrentVersion, $"HKLM CurrentVersion verified {productName}, build {buildText}.");
            }
        }
        catch (Exception ex)
        {
            return EnvironmentFallback("HKLM CurrentVersion observation failed: " + ex.Message);
        }
        // Reached when the key is absent, the name is blank, or the build does not parse or is not
        // positive.
        return EnvironmentFallback("HKLM CurrentVersion did not provide a complete ProductName/build identity.");
    }

    private static CurrentWindowsIdentityEvidence EnvironmentFallback(string reason)
    {
        var build = Environment.OSVersion.Version.Build;
        var productText = Environment.OSVersion.VersionString;
        return new CurrentWindowsIdentityEvidence(
            productText,
            build,
            build.ToString(),
            CurrentWindowsIdentityEvidenceSource.EnvironmentFallback,
            $"{reason} Environment.OSVersion fallback observed '{productText}', build {build}; this fallback is diagnostic only for Boot authority.");
    }
}
