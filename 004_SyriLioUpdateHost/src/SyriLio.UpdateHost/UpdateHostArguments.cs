using System.Text.RegularExpressions;

namespace SyriLio.UpdateHost;

/// <summary>
/// The contract with the Platform's UpdaterHostLauncher:
/// <c>--release-id ID --current-version VERSION --platform-exe PATH [--detached-runtime]</c>.
/// </summary>
internal sealed class UpdateHostArguments
{
    /// <summary>
    /// The file name that --platform-exe must end in, compared case-insensitively.
    /// </summary>
    public const string PlatformExecutableName = "SyriLio.Platform.exe";

    private UpdateHostArguments(string releaseId, string currentVersion, string platformExecutablePath, bool detachedRuntime)
    {
        ReleaseId = releaseId;
        CurrentVersion = currentVersion;
        PlatformExecutablePath = platformExecutablePath;
        DetachedRuntime = detachedRuntime;
    }

    public string ReleaseId { get; }

    public string CurrentVersion { get; }

    public string PlatformExecutablePath { get; }

    public bool DetachedRuntime { get; }

    /// <summary>
    /// Names match case-insensitively, and a repeated name keeps its last value. On failure
    /// arguments is null and error says why; on success error is empty.
    /// </summary>
    public static bool TryParse(string[] args, out UpdateHostArguments arguments, out string error)
    {
        arguments = null!;
        string? releaseId = null, currentVersion = null, platformExe = null;
        var detached = false;

        for (var index = 0; index < args.Length; index++)
        {
            var name = args[index];
            if (string.Equals(name, "--detached-runtime", StringComparison.OrdinalIgnoreCase))
            {
                detached = true;
                continue;
            }

            // Every name but --detached-runtime takes the next token as its value, even one that
            // starts with --.
            if (index + 1 >= args.Length)
            {
                error = $"The argument {name} has no value.";
                return false;
            }

            var value = args[++index];
            switch (name.ToLowerInvariant())
            {
                case "--release-id": releaseId = value; break;
                case "--current-version": currentVersion = value; break;
                case "--platform-exe": platformExe = value; break;
                default:
                    error = $"The argument {name} is not known.";
                    return false;
            }
        }

        // The ID is 1 to 128 characters and starts with a letter or digit. It has no slash,
        // backslash or space, so it stays one folder name and needs no quoting on a command line.
        if (releaseId is null || !Regex.IsMatch(releaseId, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}$", RegexOptions.CultureInvariant))
        {
            error = "The release to install (--release-id) is missing or malformed.";
            return false;
        }

        // Only the check is kept; the raw string is stored and passed on unchanged.
        if (!SemanticVersion.TryParse(currentVersion, out _))
        {
            error = "The installed SyriLio version (--current-version) is missing or is not a semantic version.";
            return false;
        }

        if (platformExe is null || !Path.IsPathRooted(platformExe) ||
            !string.Equals(Path.GetFileName(platformExe), PlatformExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            error = $"The installed {PlatformExecutableName} (--platform-exe) must be given as a full path.";
            return false;
        }

        arguments = new UpdateHostArguments(releaseId, currentVersion!, platformExe, detached);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Only the path is quoted, since the checked release ID holds no spaces, so TryParse reads
    /// this line back to the same values.
    /// </summary>
    public string ToCommandLine(bool detachedRuntime)
        => $"--release-id {ReleaseId} --current-version {CurrentVersion} --platform-exe \"{PlatformExecutablePath}\"" +
           (detachedRuntime ? " --detached-runtime" : string.Empty);
}
