/*
 * Checks a remote endpoint for an application update and publishes the result as an availability
 * snapshot. CheckAsync, run one at a time behind a one-slot semaphore, builds a request URI from
 * channel, installed version, architecture and OS build. It fetches a signed envelope, verifies
 * its RSA-PSS signature before parsing the payload, and validates the payload's shape.
 * EvaluateManifest then filters the release into a disposition, and each returned outcome passes
 * through Commit, which replaces Snapshot and raises AvailabilityChanged. The last successful
 * check time is kept in memory and in a JSON state file, and an optional background loop reruns
 * CheckAsync at jittered intervals.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Updater;

/// <summary>
/// Zero-trust application update availability engine.
/// It verifies manifest signature before interpreting release data, applies applicability filters,
/// and never treats network reachability as installation authority.
/// </summary>
public sealed class UpdaterEngine
{
    /// <summary>
    /// Envelopes whose schemaVersion differs from this value are rejected before the signature is
    /// examined.
    /// </summary>
    private const int ManifestSchemaVersion = 1;
    private const string DefaultChannel = "stable";
    private static readonly Uri DefaultManifestEndpoint = Services.Licensing.PelralorApi.Endpoint("updates/manifest");
    /// <summary>
    /// Used only when the constructor receives no client, so the no-redirect and 12-second timeout
    /// settings from CreateHttpClient apply only to this default.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateHttpClient();
    /// <summary>
    /// Case-sensitive names and disallowed unmapped members make any unknown or differently cased
    /// property throw JsonException. TryVerifyEnvelope turns that into a rejection, for the
    /// envelope and the signed payload alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Interval after a check that ended Available, Current or Ineligible. The jitter below shifts
    /// each wait by up to ten minutes either way, so waits fall between 3h50m and 4h10m.
    /// </summary>
    private static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan AutomaticCheckJitter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Used after any other outcome; with its jitter the wait falls between 25 and 35 minutes.
    /// </summary>
    private static readonly TimeSpan FailedCheckRetryInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan FailedCheckRetryJitter = TimeSpan.FromMinutes(5);

    private readonly HttpClient _httpClient;
    private readonly Uri _manifestEndpoint;
    /// <summary>
    /// Lets only one CheckAsync run at a time, so Snapshot, _lastSuccessfulCheckUtc and the state
    /// file are changed by one check at a time.
    /// </summary>
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    /// <summary>
    /// Only Available, Current and Ineligible results move this forward; failures and rejections
    /// carry the previous value into their snapshots.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulCheckUtc;
    /// <summary>
    /// Holds 0 until StartAutomaticChecks first runs, then 1; it is swapped atomically so that only
    /// one loop is started.
    /// </summary>
    private int _automaticCheckLoopStarted;

    public UpdaterEngine(HttpClient? httpClient = null, Uri? manifestEndpoint = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
        _manifestEndpoint = manifestEndpoint ?? DefaultManifestEndpoint;
        // Seeds Snapshot with the persisted check time, so callers can show when the last
        // successful check happened before a new one finishes. A missing or unreadable state file
        // leaves it null.
        _lastSuccessfulCheckUtc = TryLoadLastSuccessfulCheckUtc();
        Snapshot = UpdateAvailabilitySnapshot.NotChecked(ProductVersion.Current) with
        {
            CheckedUtc = _lastSuccessfulCheckUtc
        };
    }

    public void StartAutomaticChecks()
    {
        // Exchange returns the old value, so a second or concurrent call sees 1 and returns
        // without starting another loop.
        if (Interlocked.Exchange(ref _automaticCheckLoopStarted, 1) != 0)
        {
            return;
        }

        // The loop is not awaited; its task is discarded and the loop runs for the life of the
        // process.
        _ = Task.Run(RunAutomaticCheckLoopAsync);
    }

    /// <summary>
    /// App-lifetime continuity loop. Normal freshness is four hours; failed checks retry sooner.
    /// </summary>
    private async Task RunAutomaticCheckLoopAsync()
    {
        while (true)
        {
            try
            {
                // The wait is chosen from the most recent committed outcome, whether it came from
                // this loop or from a manual CheckAsync.
                var currentTruth = Snapshot.Disposition;
                var successfulTruth = currentTruth == UpdateAvailabilityDisposition.Available
                    || currentTruth == UpdateAvailabilityDisposition.Current
                    || currentTruth == UpdateAvailabilityDisposition.Ineligible;
                var baseDelay = successfulTruth ? AutomaticCheckInterval : FailedCheckRetryInterval;
                var jitter = successfulTruth ? AutomaticCheckJitter : FailedCheckRetryJitter;
                var jitterSeconds = jitter.TotalSeconds;
                // NextDouble is in [0, 1), so this factor is in [-1, 1) and the offset in
                // [-jitter, +jitter). For example, 0.25 gives -0.5 × 600 = -300 seconds after a
                // successful outcome, a wait of 3h55m.
                var randomJitterSeconds = (Random.Shared.NextDouble() * 2 - 1) * jitterSeconds;
                var delay = baseDelay + TimeSpan.FromSeconds(randomJitterSeconds);
                // Floor that keeps the wait at five minutes or more whatever the interval
                // constants are set to.
                if (delay < TimeSpan.FromMinutes(5))
                {
                    delay = TimeSpan.FromMinutes(5);
                }

                // The wait comes before the check, so starting the loop does not trigger an
                // immediate check.
                await Task.Delay(delay).ConfigureAwait(false);
                // Uses the default channel and no cancellation token, and queues behind any check
                // already holding the gate.
                await CheckAsync().ConfigureAwait(false);
            }
            catch
            {
                // The Help/Updates surface reports bounded check outcomes. Automatic ownership
                // must never destabilize an already-open EVBEDEX or browser-recovery session.
            }
        }
    }

    /// <summary>
    /// Replaced only through Commit; it starts as a not-checked snapshot carrying the persisted
    /// last-check time.
    /// </summary>
    public UpdateAvailabilitySnapshot Snapshot { get; private set; }

    /// <summary>
    /// Raised from Commit on the thread running CheckAsync, including for Unknown and rejected
    /// outcomes.
    /// </summary>
    public event EventHandler<UpdateAvailabilitySnapshot>? AvailabilityChanged;

    public async Task<UpdateAvailabilitySnapshot> CheckAsync(string channel = DefaultChannel, CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting here throws to the caller without touching Snapshot. The
        // finally below is not entered in that case, because it belongs to the try that follows.
        await _checkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var installedVersion = ProductVersion.Current;
            var checkedUtc = DateTimeOffset.UtcNow;
            // Published before any validation, so the started event appears even for checks that
            // end Unknown.
            PublishEvent("EVT.UPDATE_CHECK_STARTED", "Update Check Started", EngineeringSeverity.Information, EngineeringOutcome.Started,
                $"InstalledVersion={installedVersion}; Channel={channel}; Endpoint={_manifestEndpoint}",
                "SyriLio is checking for an approved update.");
            // An unparseable installed version ends the check as Unknown without contacting the
            // endpoint.
            if (!UpdaterSemanticVersion.TryParse(installedVersion, out var installed))
            {
                return Commit(new UpdateAvailabilitySnapshot(UpdateAvailabilityDisposition.Unknown, installedVersion, null, null, null, null, false, Array.Empty<string>(), _lastSuccessfulCheckUtc,
                    $"Installed public version '{installedVersion}' is not valid semantic version truth."));
            }

            var requestUri = BuildManifestRequestUri(channel, installedVersion);
            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead completes once headers arrive, so the status can be checked
                // before the body is read.
                response = await _httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Transport failures and timeouts become Unknown while keeping the previous
                // successful check time. This includes the default client's 12-second timeout,
                // which surfaces as TaskCanceledException.
                return Commit(new UpdateAvailabilitySnapshot(UpdateAvailabilityDisposition.Unknown, installedVersion, null, null, null, null, false, Array.Empty<string>(), _lastSuccessfulCheckUtc,
                    $"The update service could not be reached. {ex.Message}"));
            }

            // Disposes the response on every path out of this block, including the early returns.
            using (response)
            {
                // Only 200 is accepted; redirects and other success codes are reported as Unknown.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var detail = $"Manifest endpoint returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}).";
                    return Commit(new UpdateAvailabilitySnapshot(UpdateAvailabilityDisposition.Unknown, installedVersion, null, null, null, null, false, Array.Empty<string>(), _lastSuccessfulCheckUtc, detail));
                }

                var envelopeJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The byte count is measured on the decoded string re-encoded as UTF-8, not on the
                // raw response stream.
                PublishEvent("EVT.UPDATE_MANIFEST_RECEIVED", "Update Manifest Received", EngineeringSeverity.Information, EngineeringOutcome.Completed,
                    $"Bytes={Encoding.UTF8.GetByteCount(envelopeJson)}; Endpoint={requestUri}", string.Empty);
                // Verification and shape validation both finish before EvaluateManifest reads any
                // release field.
                if (!TryVerifyEnvelope(envelopeJson, out var manifest, out var rejection))
                {
                    PublishEvent("EVT.UPDATE_MANIFEST_REJECTED", "Update Manifest Rejected", EngineeringSeverity.Error, EngineeringOutcome.Failed, rejection,
                        "SyriLio rejected an update because its release authority could not be verified.");
                    return Commit(new UpdateAvailabilitySnapshot(UpdateAvailabilityDisposition.ManifestRejected, installedVersion, null, null, null, null, false, Array.Empty<string>(), _lastSuccessfulCheckUtc, rejection));
                }

                // installed is non-null because TryParse succeeded above, and manifest is non-null
                // because TryVerifyEnvelope returned true.
                var snapshot = EvaluateManifest(installed!, installedVersion, channel, manifest!, checkedUtc);
                // Ineligible counts as a successful check, because the endpoint answered with a
                // verified manifest that simply does not apply here.
                if (snapshot.Disposition is UpdateAvailabilityDisposition.Available or UpdateAvailabilityDisposition.Current or UpdateAvailabilityDisposition.Ineligible)
                {
                    _lastSuccessfulCheckUtc = checkedUtc;
                    // Persisted after the in-memory update. A failed write is swallowed, so memory
                    // and file can differ until the next success.
                    TryPersistLastSuccessfulCheckUtc(checkedUtc);
                }
                else if (snapshot.Disposition == UpdateAvailabilityDisposition.ManifestRejected)
                {
                    // A hostile/malformed response must never erase the safe last-known check time.
                    snapshot = snapshot with { CheckedUtc = _lastSuccessfulCheckUtc };
                }

                // Ineligible results publish no event here, but they still reach listeners through
                // Commit.
                switch (snapshot.Disposition)
                {
                    case UpdateAvailabilityDisposition.Available:
                        PublishEvent("EVT.UPDATE_AVAILABLE", "Update Available", EngineeringSeverity.Verified, EngineeringOutcome.Verified,
                            snapshot.Detail, $"SyriLio {snapshot.TargetVersion} is available.");
                        break;
                    case UpdateAvailabilityDisposition.Current:
                        PublishEvent("EVT.UPDATE_NOT_REQUIRED", "Version Current", EngineeringSeverity.Verified, EngineeringOutcome.Verified,
                            snapshot.Detail, "This SyriLio version is current.");
                        break;
                    case UpdateAvailabilityDisposition.ManifestRejected:
                        PublishEvent("EVT.UPDATE_MANIFEST_REJECTED", "Update Manifest Rejected", EngineeringSeverity.Error, EngineeringOutcome.Failed,
                            snapshot.Detail, "SyriLio rejected the offered release.");
                        break;
                }

                // Commit runs inside the gate, so AvailabilityChanged handlers execute while this
                // check still holds it.
                return Commit(snapshot);
            }
        }
        finally
        {
            _checkGate.Release();
        }
    }

    private UpdateAvailabilitySnapshot Commit(UpdateAvailabilitySnapshot snapshot)
    {
        // Assigned before the event is raised, so a handler reading Snapshot sees the same value
        // it receives.
        Snapshot = snapshot;
        AvailabilityChanged?.Invoke(this, snapshot);
        return snapshot;
    }

    private static string LastSuccessfulCheckStatePath =>
        Path.Combine(RuntimePaths.StateContinuity, "updater-last-successful-check.json");

    /// <summary>
    /// Any exception, including a malformed or unreadable file, yields null, which is treated the
    /// same as never having checked.
    /// </summary>
    private static DateTimeOffset? TryLoadLastSuccessfulCheckUtc()
    {
        try
        {
            if (!File.Exists(LastSuccessfulCheckStatePath))
            {
                return null;
            }

            var json = File.ReadAllText(LastSuccessfulCheckStatePath);
            // Uses default serializer options, unlike manifest parsing, so unknown properties in
            // the state file are ignored.
            var state = JsonSerializer.Deserialize<UpdaterCheckContinuityState>(json);
            return state?.LastSuccessfulCheckUtc;
        }
        catch
        {
            return null;
        }
    }

    private static void TryPersistLastSuccessfulCheckUtc(DateTimeOffset checkedUtc)
    {
        try
        {
            Directory.CreateDirectory(RuntimePaths.StateContinuity);
            var path = LastSuccessfulCheckStatePath;
            // Writing a sibling temporary file and then moving it over the target replaces the
            // state file only once the new content is fully written, instead of truncating it in
            // place.
            var tempPath = path + ".tmp";
            var json = JsonSerializer.Serialize(new UpdaterCheckContinuityState
            {
                LastSuccessfulCheckUtc = checkedUtc
            });
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, path, true);
        }
        catch (Exception)
        {
            // Continuity persistence failure must not stop the
            // current session or turn a verified update check into a misleading failure.
        }
    }

    private sealed class UpdaterCheckContinuityState
    {
        /// <summary>
        /// Non-nullable, so a file lacking this property deserializes to default(DateTimeOffset)
        /// rather than null, and loading returns that value.
        /// </summary>
        public DateTimeOffset LastSuccessfulCheckUtc { get; set; }
    }

    private Uri BuildManifestRequestUri(string channel, string currentVersion)
    {
        // This mapping is repeated in EvaluateManifest. Both copies must produce the same string,
        // or the request would ask for one architecture while the answer is judged against
        // another.
        var arch = RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        // Uri.Query is empty when the endpoint has no query and otherwise begins with '?', so the
        // new parameters are joined with '&'. An endpoint without a query yields something like
        // .../updates/manifest?channel=stable&currentVersion=1.2.0&architecture=x64&osBuild=<build>.
        var separator = string.IsNullOrEmpty(_manifestEndpoint.Query) ? "?" : "&";
        // The string values are escaped; the OS build is an integer and needs no escaping.
        var query = $"channel={Uri.EscapeDataString(channel)}&currentVersion={Uri.EscapeDataString(currentVersion)}&architecture={Uri.EscapeDataString(arch)}&osBuild={Environment.OSVersion.Version.Build}";
        return new Uri(_manifestEndpoint + separator + query, UriKind.Absolute);
    }

    /// <summary>
    /// Returns true only with a non-null manifest and an empty rejection. Every failure returns
    /// false with a message, and manifest stays null except when the final shape check fails after
    /// it has been assigned.
    /// </summary>
    private static bool TryVerifyEnvelope(string envelopeJson, out UpdateManifestPayload? manifest, out string rejection)
    {
        manifest = null;
        rejection = string.Empty;
        UpdateManifestEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<UpdateManifestEnvelope>(envelopeJson, Json);
        }
        catch (JsonException ex)
        {
            rejection = $"Manifest envelope JSON is invalid. {ex.Message}";
            return false;
        }

        if (envelope == null || envelope.SchemaVersion != ManifestSchemaVersion)
        {
            // A literal JSON null deserializes to a null envelope and is reported as
            // Actual=<missing>.
            rejection = $"Manifest schema is not supported. Expected={ManifestSchemaVersion}; Actual={envelope?.SchemaVersion.ToString() ?? "<missing>"}.";
            return false;
        }
        // The comparison is ordinal, so the envelope must name exactly this algorithm, in this
        // case, before the signature is checked.
        if (!string.Equals(envelope.SignatureAlgorithm, "RSA-PSS-SHA256", StringComparison.Ordinal))
        {
            rejection = $"Manifest signature algorithm '{envelope.SignatureAlgorithm}' is not approved.";
            return false;
        }

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            // Both fields are decoded first; if either is not valid Base64, the envelope is
            // rejected without a signature check.
            payloadBytes = Convert.FromBase64String(envelope.PayloadBase64);
            signature = Convert.FromBase64String(envelope.ManifestSignature);
        }
        catch (FormatException ex)
        {
            rejection = $"Manifest envelope Base64 is invalid. {ex.Message}";
            return false;
        }

        try
        {
            using var verifier = UpdaterReleaseAuthority.CreateVerifier();
            // The signature covers the decoded payload bytes, and those same bytes are
            // deserialized below, so only signed content is ever interpreted.
            if (!verifier.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                rejection = "Manifest signature verification failed for release authority PROD-V2-9D4B9476.";
                return false;
            }
        }
        catch (CryptographicException ex)
        {
            // Cryptographic errors from creating or using the verifier become a rejection instead
            // of escaping CheckAsync.
            rejection = $"Manifest release-authority verification failed closed. {ex.Message}";
            return false;
        }

        try
        {
            // Deserialized directly from the verified bytes, with the same strict options used for
            // the envelope.
            manifest = JsonSerializer.Deserialize<UpdateManifestPayload>(payloadBytes, Json);
        }
        catch (JsonException ex)
        {
            rejection = $"Signed manifest payload JSON is invalid. {ex.Message}";
            return false;
        }

        if (manifest == null)
        {
            rejection = "Signed manifest payload is missing.";
            return false;
        }

        // A payload with valid JSON and a valid signature can still be rejected here for missing
        // or malformed fields.
        return TryValidateManifestShape(manifest, out rejection);
    }

    private static bool TryValidateManifestShape(UpdateManifestPayload manifest, out string rejection)
    {
        rejection = string.Empty;
        if (string.IsNullOrWhiteSpace(manifest.ReleaseId)
            || string.IsNullOrWhiteSpace(manifest.Version)
            || string.IsNullOrWhiteSpace(manifest.Channel))
        {
            rejection = "Signed manifest is missing releaseId, version, or channel.";
            return false;
        }

        // Both versions must parse here; EvaluateManifest parses them again to obtain the values
        // it compares.
        if (!UpdaterSemanticVersion.TryParse(manifest.Version, out _)
            || !UpdaterSemanticVersion.TryParse(manifest.MinimumCurrentVersion, out _))
        {
            rejection = "Signed manifest contains invalid semantic version fields.";
            return false;
        }

        // Sha256 must be exactly 64 hexadecimal characters, the text form of a 32-byte SHA-256
        // digest; a null value is matched as empty and fails.
        if (manifest.PackageSize <= 0
            || !Regex.IsMatch(manifest.Sha256 ?? string.Empty, "^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant)
            || string.IsNullOrWhiteSpace(manifest.SigningCertificateThumbprint))
        {
            rejection = "Signed manifest package identity is incomplete or malformed.";
            return false;
        }

        // Only absolute https URIs pass; http, relative or unparseable values are rejected.
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri)
            || packageUri.Scheme != Uri.UriSchemeHttps)
        {
            rejection = "Signed manifest packageUrl must be an absolute HTTPS URI.";
            return false;
        }

        // Values outside 1..100 are rejected here, and EvaluateManifest further treats anything
        // but 100 as ineligible.
        if (manifest.RolloutPercent is < 1 or > 100)
        {
            rejection = "Signed manifest rolloutPercent must be between 1 and 100.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the result: version parse,
    /// channel, architecture, OS build, minimum installed version, allow-list, rollout, then
    /// version comparison. Channel mismatch and downgrade are Rejected, which CheckAsync handles as
    /// a failure. The others are Ineligible, which counts as a successful check.
    /// </summary>
    private static UpdateAvailabilitySnapshot EvaluateManifest(UpdaterSemanticVersion installed, string installedVersion, string requestedChannel, UpdateManifestPayload manifest, DateTimeOffset checkedUtc)
    {
        // Both local helpers copy the offered release details into the snapshot, so a release can
        // be described even when it does not apply.
        UpdateAvailabilitySnapshot Ineligible(string detail) => new(
            UpdateAvailabilityDisposition.Ineligible, installedVersion, manifest.Version, manifest.ReleaseId,
            manifest.PublishedUtc, manifest.PackageSize, manifest.RestartRequired,
            manifest.ReleaseNotes ?? Array.Empty<string>(), checkedUtc, detail);
        UpdateAvailabilitySnapshot Rejected(string detail) => new(
            UpdateAvailabilityDisposition.ManifestRejected, installedVersion, manifest.Version, manifest.ReleaseId,
            manifest.PublishedUtc, manifest.PackageSize, manifest.RestartRequired,
            manifest.ReleaseNotes ?? Array.Empty<string>(), checkedUtc, detail);

        if (!UpdaterSemanticVersion.TryParse(manifest.Version, out var offered)
            || !UpdaterSemanticVersion.TryParse(manifest.MinimumCurrentVersion, out var minimumCurrent))
        {
            return Rejected("Signed manifest semantic version could not be evaluated.");
        }

        // Case-insensitive, so a request for "stable" accepts a manifest channel of "Stable".
        if (!string.Equals(manifest.Channel, requestedChannel, StringComparison.OrdinalIgnoreCase))
        {
            return Rejected($"Signed manifest channel mismatch. Requested={requestedChannel}; Offered={manifest.Channel}.");
        }

        var architecture = RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        if (!string.Equals(manifest.Architecture, architecture, StringComparison.OrdinalIgnoreCase))
        {
            return Ineligible($"Release architecture {manifest.Architecture} does not match this machine ({architecture}).");
        }

        var currentBuild = Environment.OSVersion.Version.Build;
        // A MinimumOsBuild of zero or less disables the build check.
        if (manifest.MinimumOsBuild > 0 && currentBuild < manifest.MinimumOsBuild)
        {
            return Ineligible($"Release requires Windows build {manifest.MinimumOsBuild} or later; current build is {currentBuild}.");
        }

        // A negative CompareTo means the installed version is below the manifest's minimum for a
        // direct update.
        if (installed.CompareTo(minimumCurrent) < 0)
        {
            return Ineligible($"Direct update requires at least SyriLio {manifest.MinimumCurrentVersion}; installed={installedVersion}.");
        }
        // A null or empty allow-list permits any installed version. Otherwise the installed string
        // must appear in the list, compared as text ignoring case, not as a semantic version.
        if (manifest.AllowedCurrentVersions is { Length: > 0 }
            && !manifest.AllowedCurrentVersions.Contains(installedVersion, StringComparer.OrdinalIgnoreCase))
        {
            return Ineligible($"Release {manifest.Version} does not authorize installed parent {installedVersion}.");
        }
        // Any value from 1 to 99 is withheld, so only full rollouts are offered.
        if (manifest.RolloutPercent != 100)
        {
            return Ineligible($"Release rollout is {manifest.RolloutPercent}%. MVP client cohort authority is not yet qualified; partial rollout is withheld.");
        }

        // Negative means the offer is older than the installed version and zero means equal. For
        // example, installed 1.2.0 with offered 1.3.0 and every earlier check passing gives a
        // positive value and Available.
        var comparison = offered!.CompareTo(installed);
        if (comparison < 0)
        {
            return Rejected($"Downgrade from {installedVersion} to {manifest.Version} is not authorized by the MVP manifest contract.");
        }
        if (comparison == 0)
        {
            return new(UpdateAvailabilityDisposition.Current, installedVersion, manifest.Version, manifest.ReleaseId,
                manifest.PublishedUtc, manifest.PackageSize, manifest.RestartRequired, manifest.ReleaseNotes ?? Array.Empty<string>(), checkedUtc,
                $"Trusted stable release {manifest.ReleaseId} matches installed version {installedVersion}.");
        }

        return new(UpdateAvailabilityDisposition.Available, installedVersion, manifest.Version, manifest.ReleaseId,
            manifest.PublishedUtc, manifest.PackageSize, manifest.RestartRequired, manifest.ReleaseNotes ?? Array.Empty<string>(), checkedUtc,
            $"Trusted applicable release {manifest.ReleaseId} offers {manifest.Version} from installed parent {installedVersion}.");
    }

    /// <summary>
    /// No redirects and no automatic decompression, so the response handled is the one the endpoint
    /// itself returned.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        // The User-Agent carries the installed version string.
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"SyriLio/{ProductVersion.Current} Updater");
        return client;
    }


    private static void PublishEvent(
        string semanticKey,
        string title,
        EngineeringSeverity severity,
        EngineeringOutcome outcome,
        string evidence,
        string ownerNarrative)
    {
        try
        {
            var bus = EventArchitecture.Events.EngineeringEventBus.Instance;
            // Lifecycle follows outcome; Started and any unmapped outcome map to Started.
            var lifecycle = outcome switch
            {
                EngineeringOutcome.Failed => EventArchitecture.Events.SystoryLifecycleState.Failed,
                EngineeringOutcome.Verified => EventArchitecture.Events.SystoryLifecycleState.Verified,
                EngineeringOutcome.Completed => EventArchitecture.Events.SystoryLifecycleState.Completed,
                _ => EventArchitecture.Events.SystoryLifecycleState.Started
            };
            bus.Publish(new EventArchitecture.Events.EngineeringEvent
            {
                ActionId = string.Empty,
                EventSemanticKey = semanticKey,
                Engine = ResolveEnum<EventArchitecture.Events.EngineeringEngine>("Updater", "EVBEDEX", "Platform", "Recovery"),
                Category = ResolveEnum<EngineeringCategory>("Update", "Lifecycle", "Security", "Recovery"),
                Severity = severity,
                Outcome = outcome,
                Lifecycle = lifecycle,
                Title = title,
                OwnerNarrative = ownerNarrative,
                EngineeringNarrative = semanticKey + " | " + evidence,
                MatrixNarrative = $"{semanticKey} OUTCOME={outcome.ToString().ToUpperInvariant()} {evidence}",
                Details = evidence,
                Confidence = 1.0
            });
        }
        catch (Exception ex)
        {
            // Any exception from building or publishing the event is recorded to the diagnostics
            // ledger and not rethrown.
            Diagnostics.EngineeringLedger.TryRecord("Updater", "SyriLio.Platform.Engines.Updater/UpdaterEngine.cs:L557-L561", ex, "{\"Operation\":\"updater-event-publication\"}");
            // Updater progress diagnostics must never change the update outcome or startup path.
        }
    }

    /// <summary>
    /// Names are tried in order with case-insensitive parsing, and if none match, default(TEnum),
    /// the zero value, is returned. For example, if the enum has no Updater member but has
    /// Platform, Platform is chosen.
    /// </summary>
    private static TEnum ResolveEnum<TEnum>(params string[] preferredNames) where TEnum : struct, Enum
    {
        foreach (var name in preferredNames)
        {
            if (Enum.TryParse<TEnum>(name, true, out var value))
            {
                return value;
            }
        }
        return default;
    }

}
