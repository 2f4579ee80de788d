/*
 * Downloads the Media Creation Tool into the runtime downloads folder, checks its signature, and
 * reports progress both to an IProgress callback and as events on the engineering event bus.
 * AcquireMediaCreationToolAsync streams the response into a ".part" file and moves it over the
 * final path once the stream ends, then checks the signature. Every bus event goes through
 * Publish, which stamps the same engine and category on it. Cancellation tries to remove the
 * partial file and rethrows, while any other exception does the same cleanup and is returned as a
 * failed MediaAcquisitionResult.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using SyriLio.UpdateHost;

namespace SyriLio.Platform.Engines.MediaAcquisition;

/// <summary>
/// Owns official Microsoft media acquisition.
///
/// Downloads the official Media Creation Tool, verifies the digital signature
/// and publishes progress.
/// </summary>
public sealed class MediaAcquisitionEngine
{
    public const string MicrosoftMediaCreationToolUri =
        "https://go.microsoft.com/fwlink/?linkid=2156295";

    private const string ToolFileName = "MediaCreationTool.exe";
    private readonly HttpClient _httpClient;
    private readonly EngineeringEventBus _eventBus;

    public MediaAcquisitionEngine(
        HttpClient? httpClient = null,
        EngineeringEventBus? eventBus = null)
    {
        // A client is built here only when none is injected, and its timeout is five minutes.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };
        _eventBus = eventBus ?? EngineeringEventBus.Instance;
    }

    public async Task<MediaAcquisitionResult> AcquireMediaCreationToolAsync(
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        var toolPath = Path.Combine(RuntimePaths.Downloads, ToolFileName);
        var partialPath = toolPath + ".part";

        Publish("Media Acquisition Started",
            "EVBEDEX is acquiring the official Microsoft Media Creation Tool.",
            "Provider initialized. Source=" + MicrosoftMediaCreationToolUri +
            "; Destination=" + toolPath,
            "MEDIA:MCT:START",
            EngineeringSeverity.Information,
            EngineeringOutcome.Started);

        try
        {
            Directory.CreateDirectory(RuntimePaths.Downloads);
            // Removes a partial file left by an earlier run before a new download starts.
            if (File.Exists(partialPath)) File.Delete(partialPath);

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                MicrosoftMediaCreationToolUri);
            request.Headers.UserAgent.ParseAdd("SyriLio/PM-006 MediaAcquisition");

            // ResponseHeadersRead makes the call return once headers arrive, so the body is
            // streamed to disk in chunks and is not buffered in memory first.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length becomes 0, which turns off percent reporting in the loop;
            // the only progress such a download reports is the 100 after verification.
            var totalBytes = response.Content.Headers.ContentLength ?? 0L;
            long downloadedBytes = 0;
            int lastPublishedBucket = -1;

            Publish("Media Creation Tool Downloading",
                "Microsoft installation media preparation has started.",
                $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}; ContentLength={totalBytes}",
                "MEDIA:MCT:DOWNLOAD",
                EngineeringSeverity.Information,
                EngineeringOutcome.InProgress);

            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(
                partialPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                131072,
                useAsync: true))
            {
                var buffer = new byte[131072];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    downloadedBytes += read;

                    if (totalBytes > 0)
                    {
                        var percent = downloadedBytes * 100d / totalBytes;
                        progress?.Report(percent);

                        // A bucket is a tenth of the download. For example, 2,500,000 of
                        // 10,000,000 bytes is 25.0%, which gives bucket 2 and a single "20%"
                        // event. Buckets skipped by a large chunk are never published, and bucket
                        // 10 (100%) is excluded, so completion is reported only by the Verified
                        // event.
                        var bucket = (int)(percent / 10d);
                        if (bucket > lastPublishedBucket && bucket < 10)
                        {
                            lastPublishedBucket = bucket;
                            Publish($"Media Download {bucket * 10}%",
                                $"Microsoft installation media preparation is {bucket * 10}% complete.",
                                $"Downloaded={downloadedBytes}; Total={totalBytes}; Percent={percent:F1}",
                                $"MEDIA:MCT:{bucket * 10}",
                                EngineeringSeverity.Information,
                                EngineeringOutcome.InProgress);
                        }
                    }
                }
                await output.FlushAsync(cancellationToken);
            }

            // File.Move without overwrite throws if the destination exists, so any earlier tool is
            // deleted first.
            if (File.Exists(toolPath)) File.Delete(toolPath);
            File.Move(partialPath, toolPath);

            var info = new FileInfo(toolPath);
            // Rejects a missing or empty file before signature checks run on it.
            if (!info.Exists || info.Length <= 0)
                throw new IOException("MediaCreationTool.exe was not saved correctly.");

            // A failed check throws InvalidDataException, which the general catch below turns into
            // a Failed result.
            var signature = VerifyMicrosoftSignedExecutable(toolPath);
            // 100 is reported only after the signature passes, and it is reported even when
            // Content-Length was unknown.
            progress?.Report(100);
            watch.Stop();

            Publish("Media Creation Tool Verified",
                "The official Microsoft Media Creation Tool is ready.",
                $"Path={toolPath}; Size={info.Length}; Signature={signature}",
                "MEDIA:MCT:VERIFIED",
                EngineeringSeverity.Verified,
                EngineeringOutcome.Verified,
                watch.Elapsed);

            return MediaAcquisitionResult.Passed(toolPath, info.Length, signature, watch.Elapsed);
        }
        catch (OperationCanceledException)
        {
            watch.Stop();
            TryDelete(partialPath);
            Publish("Media Acquisition Cancelled",
                "Media acquisition was cancelled safely.",
                "The partial Media Creation Tool download was removed.",
                "MEDIA:MCT:CANCELLED",
                EngineeringSeverity.Warning,
                EngineeringOutcome.Cancelled,
                watch.Elapsed);
            throw;
        }
        catch (Exception ex)
        {
            watch.Stop();
            TryDelete(partialPath);
            Publish("Media Acquisition Stopped",
                "EVBEDEX could not acquire the Microsoft Media Creation Tool.",
                ex.ToString(),
                "MEDIA:MCT:FAILED",
                EngineeringSeverity.Error,
                EngineeringOutcome.Failed,
                watch.Elapsed);

            return MediaAcquisitionResult.Failed(watch.Elapsed, ex.Message);
        }
    }

    /// <summary>
    /// Checks run in order: the certificate is read from the file's signature, the embedded
    /// signature must match the contents, the certificate chain must build, and the subject must
    /// contain "Microsoft". Any exception, including one thrown here, is rewrapped as
    /// InvalidDataException with the original as inner exception. On success it returns "PASS — "
    /// followed by the subject.
    /// </summary>
    private static string VerifyMicrosoftSignedExecutable(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            var subject = cert.Subject ?? string.Empty;

            // Any nonzero return is treated as a mismatch between the signature and the file
            // contents.
            if (AuthenticodeVerifier.VerifyEmbeddedSignature(path) != 0)
                throw new InvalidOperationException(
                    "The signature of the downloaded tool does not match its contents: " + subject);

            using var signer = new X509Certificate2(cert);
            using var chain = new X509Chain();
            // Uses the default chain policy, whose revocation mode is online.
            if (!chain.Build(signer))
                throw new InvalidOperationException(
                    "The signing certificate of the downloaded tool could not be validated: " + subject);

            // Matches anywhere in the subject distinguished name, ignoring case.
            if (!subject.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The downloaded tool is signed, but the signer did not appear to be Microsoft: " + subject);

            return "PASS — " + subject;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(
                "Microsoft Media Creation Tool signature check failed: " + ex.Message,
                ex);
        }
    }

    /// <summary>
    /// The lifecycle is derived from the outcome through EngineeringLifecyclePolicy. The start and
    /// in-progress events pass no duration, so theirs stays null.
    /// </summary>
    private void Publish(
        string title,
        string ownerNarrative,
        string engineeringNarrative,
        string matrixNarrative,
        EngineeringSeverity severity,
        EngineeringOutcome outcome,
        TimeSpan? duration = null)
    {
        _eventBus.Publish(new EngineeringEvent
        {
            Engine = EngineeringEngine.ManagedMediaWorkspace,
            Category = EngineeringCategory.Media,
            Severity = severity,
            Outcome = outcome,
            Lifecycle = EngineeringLifecyclePolicy.FromOutcome(outcome),
            Title = title,
            OwnerNarrative = ownerNarrative,
            EngineeringNarrative = engineeringNarrative,
            MatrixNarrative = matrixNarrative,
            Duration = duration
        });
    }

    /// <summary>
    /// Swallows every exception, so a cleanup failure cannot replace the exception being handled in
    /// the catch blocks.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}

/// <summary>
/// Outcome of AcquireMediaCreationToolAsync. Failed leaves the path and signature status as empty
/// strings and the size as zero, and Passed leaves ErrorMessage empty.
/// </summary>
public sealed record MediaAcquisitionResult(
    bool Success,
    string ToolPath,
    long FileSizeBytes,
    string SignatureStatus,
    TimeSpan Duration,
    string ErrorMessage)
{
    public static MediaAcquisitionResult Passed(
        string toolPath,
        long fileSizeBytes,
        string signatureStatus,
        TimeSpan duration)
        => new(true, toolPath, fileSizeBytes, signatureStatus, duration, string.Empty);

    public static MediaAcquisitionResult Failed(
        TimeSpan duration,
        string errorMessage)
        => new(false, string.Empty, 0, string.Empty, duration, errorMessage);
}
