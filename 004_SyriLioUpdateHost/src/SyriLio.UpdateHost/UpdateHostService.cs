/*
 * Runs a signed update of SyriLio from start to finish. It fetches a release manifest and checks
 * its signature and install authorization. It then streams the installer to a per-release temp
 * file while hashing it, and checks the size, SHA-256 and Authenticode signature against the
 * manifest. Next it asks the running app to exit, runs the installer quietly, confirms the
 * installed product version and starts the launcher. Each stage reports a rising percentage
 * through the shared HttpClient flow, and RunAsync turns the listed exception types into a failed
 * result.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriLio.UpdateHost;

/// <summary>
/// Percent marks the stage reached (5 to 100); Indeterminate flags steps, such as closing and
/// installing, whose length cannot be measured.
/// </summary>
internal sealed record UpdateProgress(string Status, string Detail, int Percent, bool Indeterminate = false);

internal sealed record UpdateRunResult(bool Success, string Message, string? TargetVersion = null, string? ReleaseId = null);

/// <summary>
/// The signed update flow. Every step reports progress; any failure ends the run with
/// <see cref="UpdateRunResult.Success"/> false and SyriLio left as it was.
/// </summary>
internal sealed class UpdateHostService : IDisposable
{
    /// <summary>
    /// The only exit code from the resident-exit request that counts as SyriLio having closed.
    /// </summary>
    private const int ResidentExitClosed = 0;
    private static readonly TimeSpan ResidentExitTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan InstallerTimeout = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    /// <summary>
    /// True only when the client was created here, so Dispose never disposes a client the caller
    /// supplied.
    /// </summary>
    private readonly bool _ownsHttp;

    public UpdateHostService(HttpClient? httpClient = null)
    {
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The header goes on DefaultRequestHeaders, so it applies to every request sent through
        // this client, including a caller-supplied one.
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("SyriLio.UpdateHost", "1.0"));
    }

    /// <summary>
    /// Only the exception types in the filter become a failed result; any other type propagates to
    /// the caller. TaskCanceledException also covers an HttpClient timeout.
    /// </summary>
    public async Task<UpdateRunResult> RunAsync(
        UpdateHostArguments arguments,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await RunCoreAsync(arguments, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException
                                              or TaskCanceledException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new UpdateRunResult(false, "The update stopped and SyriLio was left as it was. " + exception.Message, null, arguments.ReleaseId);
        }
    }

    private async Task<UpdateRunResult> RunCoreAsync(
        UpdateHostArguments arguments,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        progress.Report(new UpdateProgress("Checking the release", "Requesting the signed release manifest.", 5));
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestTrust.BuildManifestRequestUri(arguments.CurrentVersion));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return Failed(arguments, $"The update service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        var envelopeJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The || short-circuits, so authorization runs only after the envelope verified, which is
        // what makes manifest! non-null there.
        if (!ManifestTrust.TryVerifyEnvelope(envelopeJson, out var manifest, out var rejection) ||
            !ManifestTrust.TryAuthorizeInstall(manifest!, arguments.ReleaseId, arguments.CurrentVersion, out var packageUri, out rejection))
        {
            return Failed(arguments, "The release manifest was rejected. " + rejection);
        }

        progress.Report(new UpdateProgress("Downloading SyriLio " + manifest!.Version, packageUri!.ToString(), 15));
        // The folder is keyed by release id, and FileMode.Create in DownloadAsync overwrites an
        // earlier attempt at the same release.
        var packagePath = Path.Combine(Path.GetTempPath(), "SyriLio.UpdateHost", manifest.ReleaseId, "SyriLio-" + manifest.Version + "-setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
        var (size, sha256) = await DownloadAsync(packageUri, packagePath, manifest.PackageSize, progress, cancellationToken).ConfigureAwait(false);
        // The case-insensitive compare is needed because DownloadAsync returns uppercase hex.
        if (size != manifest.PackageSize || !string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(packagePath);
            return Failed(arguments, $"The downloaded package does not match the signed release (size {size} of {manifest.PackageSize}, SHA-256 {sha256}).");
        }

        progress.Report(new UpdateProgress("Verifying the package signature", "Windows Authenticode and the signed certificate thumbprint.", 65));
        if (!AuthenticodeVerifier.TryVerify(packagePath, manifest.SigningCertificateThumbprint, out _, out _, out rejection))
        {
            return Failed(arguments, rejection);
        }

        progress.Report(new UpdateProgress("Closing SyriLio", "SyriLio closes at its safe boundary before the install.", 70, Indeterminate: true));
        // A timeout here throws InvalidOperationException, which RunAsync reports as a failure.
        var exitCode = RunAndWait(arguments.PlatformExecutablePath, "--request-resident-exit", ResidentExitTimeout);
        if (exitCode != ResidentExitClosed)
        {
            return Failed(arguments, $"SyriLio did not close at a safe boundary (exit {exitCode}); the update was not installed.");
        }

        progress.Report(new UpdateProgress("Installing SyriLio " + manifest.Version, "The verified installer is running.", 80, Indeterminate: true));
        exitCode = RunAndWait(packagePath, "/quiet /norestart", InstallerTimeout);
        // 3010 is the Windows installer code for success with a restart required, which /norestart
        // defers.
        if (exitCode is not (0 or 3010))
        {
            return Failed(arguments, $"The installer ended with exit code {exitCode}.");
        }

        progress.Report(new UpdateProgress("Verifying the installed version", arguments.PlatformExecutablePath, 90));
        var installed = FileVersionInfo.GetVersionInfo(arguments.PlatformExecutablePath).ProductVersion;
        // The versions are compared as parsed SemanticVersion values, not as text.
        if (!SemanticVersion.TryParse(installed, out var installedVersion) ||
            !SemanticVersion.TryParse(manifest.Version, out var targetVersion) ||
            installedVersion.CompareTo(targetVersion) != 0)
        {
            return Failed(arguments, $"The installed SyriLio reports version {installed ?? "<none>"} instead of {manifest.Version}.");
        }

        progress.Report(new UpdateProgress("Reopening SyriLio", "SyriLio " + manifest.Version + " is installed.", 100));
        var launcher = Path.Combine(Path.GetDirectoryName(arguments.PlatformExecutablePath)!, "SyriLio.Launcher.exe");
        // The launcher is started but not waited on; only its Process handle is released.
        using (Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = false }))
        {
        }

        return new UpdateRunResult(true, "SyriLio " + manifest.Version + " was installed, verified and reopened.", manifest.Version, manifest.ReleaseId);
    }

    /// <summary>
    /// The download is hashed and written chunk by chunk. It stops as soon as the running total
    /// passes expectedSize, so an oversized body ends with a size the caller rejects. For example,
    /// with 100 bytes expected and chunks of 80 and 30, the loop breaks at 110. The 30-byte chunk
    /// is neither hashed nor written, and 110 is returned.
    /// </summary>
    private async Task<(long Size, string Sha256)> DownloadAsync(
        Uri packageUri,
        string path,
        long expectedSize,
        IProgress<UpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the body stream instead of being buffered in memory first.
        using var response = await _http.GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = SHA256.Create();
        var buffer = new byte[81920];
        long size = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
        {
            size += read;
            if (size > expectedSize)
            {
                break;
            }

            hash.TransformBlock(buffer, 0, read, null, 0);
            await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
            // Download progress maps onto 15–60. For example, 50 of 100 bytes gives 15 + 22 = 37.
            // The size check above means this line only sees size ≤ expectedSize, so a zero
            // expected size never reaches the division.
            progress.Report(new UpdateProgress("Downloading", $"{size:N0} of {expectedSize:N0} bytes", 15 + (int)(45 * size / expectedSize)));
        }

        // Finishes the hash over every block passed to TransformBlock, which makes hash.Hash
        // available.
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return (size, BitConverter.ToString(hash.Hash!).Replace("-", string.Empty));
    }

    private static int RunAndWait(string fileName, string arguments, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException(fileName + " did not start.");
        // On timeout this throws instead of returning a code, and the process is not killed.
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            throw new InvalidOperationException(Path.GetFileName(fileName) + " did not finish in time.");
        }

        return process.ExitCode;
    }

    /// <summary>
    /// Keeps the release id on failures so the caller can tie the message to a release.
    /// </summary>
    private static UpdateRunResult Failed(UpdateHostArguments arguments, string message)
        => new(false, message, null, arguments.ReleaseId);

    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
