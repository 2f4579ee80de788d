/*
 * Exposes the UpdateHost project's version, authority and manifest types to the whole platform
 * project under local alias names. It also holds the record describing one update check.
 * Installation is handed to the separate SyriLio.UpdateHost.exe in the running executable's
 * folder, which receives the release id, installed version and platform path on its command line.
 * TryLaunch returns false with a reason when no release id is set, the executable is absent, or
 * starting it fails.
 */
global using UpdaterSemanticVersion = SyriLio.UpdateHost.SemanticVersion;
global using UpdaterReleaseAuthority = SyriLio.UpdateHost.ReleaseAuthority;
global using UpdateManifestEnvelope = SyriLio.UpdateHost.UpdateManifestEnvelope;
global using UpdateManifestPayload = SyriLio.UpdateHost.UpdateManifestPayload;
using System.Diagnostics;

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
    /// <summary>
    /// Placeholder used before any check runs: Unknown disposition, every release field null, no
    /// release notes and no check time.
    /// </summary>
    public static UpdateAvailabilitySnapshot NotChecked(string installedVersion) =>
        new(UpdateAvailabilityDisposition.Unknown, installedVersion, null, null, null, null, false, Array.Empty<string>(), null,
            "SyriLio has not checked for updates in this session.");
}

/// <summary>Hands an available release to SyriLio.UpdateHost.exe beside this Platform.</summary>
public static class UpdaterHostLauncher
{
    public static bool TryLaunch(UpdateAvailabilitySnapshot snapshot, out string detail)
    {
        // When ProcessPath is null, the platform is assumed to sit in AppContext.BaseDirectory;
        // only this path's folder is used to locate UpdateHost.
        var platformExe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "SyriLio.Platform.exe");
        // ReleaseId is the only field checked, and a whitespace-only id counts as absent.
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
            // The platform path is quoted because it may contain spaces. UseShellExecute false
            // starts the executable directly, and disposing the Process object only releases the
            // handle, leaving the child running.
            using var process = Process.Start(new ProcessStartInfo(updateHost)
            {
                Arguments = $"--release-id {snapshot.ReleaseId} --current-version {snapshot.InstalledVersion} --platform-exe \"{platformExe}\"",
                UseShellExecute = false
            });
            detail = process is null
                ? "SyriLio.UpdateHost.exe did not start."
                : $"UpdateHost started for SyriLio {snapshot.TargetVersion} ({snapshot.ReleaseId}).";
            // True means only that UpdateHost started, not that an update was installed.
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // Only Win32Exception from Process.Start is turned into a message; other exceptions
            // reach the caller.
            detail = "SyriLio.UpdateHost.exe could not be started. " + exception.Message;
            return false;
        }
    }
}
