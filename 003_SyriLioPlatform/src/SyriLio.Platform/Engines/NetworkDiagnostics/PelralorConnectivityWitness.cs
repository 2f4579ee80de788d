using System.Net.Http;
using System.Net.Http.Headers;

namespace SyriLio.Platform.Engines.NetworkDiagnostics;

public sealed record PelralorConnectivityWitnessResult(DateTimeOffset ObservedUtc, bool Verified, int? StatusCode, string? ContentType, string Detail)
{
    public static PelralorConnectivityWitnessResult VerifiedResult(int statusCode, string contentType)
        => new(DateTimeOffset.UtcNow, true, statusCode, contentType, "PELRALOR positive connectivity witness verified: HTTP 200, text/plain, exact PELRALOR_OK token.");

    public static PelralorConnectivityWitnessResult Unverified(int? statusCode, string? contentType, string detail)
        => new(DateTimeOffset.UtcNow, false, statusCode, contentType, detail);
}

/// <summary>
/// Exact, positive, out-of-process controlled-endpoint witness.
/// Publisher-owned HTTPS plain-text token.
/// Expected body: PELRALOR_OK
/// This proves endpoint reachability specifically; it is not generic internet, DNS, Windows, Intune, or AAD proof.
/// </summary>
public static class PelralorConnectivityWitness
{
    public static string Endpoint => Services.Licensing.PelralorApi.BaseUrl + "/ping.txt";
    public const string ExpectedToken = "PELRALOR_OK";
    // HttpClient is reusable and thread-safe. A single no-redirect client keeps
    // the owner check below the 5-second wait budget instead of paying a new
    // TCP/TLS handshake and connection teardown on each readiness probe.
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// With redirects off, a 3xx reply stays non-200 and is reported unverified instead of being
    /// followed elsewhere.
    /// </summary>
    private static HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false }, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task<PelralorConnectivityWitnessResult> VerifyAsync(CancellationToken cancellationToken = default)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The 5-second cap covers headers and body together, because the shared client's own
        // Timeout is infinite; the linked source still honours the caller's token.
        bounded.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Endpoint);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead returns before the body is buffered, so the Content-Length check
            // can reject an oversized reply without downloading it.
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, bounded.Token).ConfigureAwait(false);
            int statusCode = (int)response.StatusCode;
            string? mediaType = response.Content.Headers.ContentType?.MediaType;
            // Null when no length is declared, for example a chunked reply; the size check then
            // passes and the body is read within the time budget.
            long? contentLength = response.Content.Headers.ContentLength;

            // Refuse a declared payload that is materially larger than the token
            // before buffering so a controlled endpoint cannot create local work.
            if (contentLength is > 128)
            {
                return PelralorConnectivityWitnessResult.Unverified(statusCode, mediaType, $"PELRALOR witness response exceeded the bounded payload size ({contentLength.Value} bytes). No destructive authority is granted.");
            }

            // Trim lets "PELRALOR_OK\n" still match exactly.
            string body = (await response.Content.ReadAsStringAsync(bounded.Token).ConfigureAwait(false)).Trim();
            return statusCode == 200 && string.Equals(mediaType, "text/plain", StringComparison.OrdinalIgnoreCase) && string.Equals(body, ExpectedToken, StringComparison.Ordinal)
                ? PelralorConnectivityWitnessResult.VerifiedResult(statusCode, mediaType!)
                : PelralorConnectivityWitnessResult.Unverified(statusCode, mediaType, $"PELRALOR witness was not exact. STATUS={statusCode}; CONTENT_TYPE={mediaType ?? "<none>"}; TOKEN_MATCH={(string.Equals(body, ExpectedToken, StringComparison.Ordinal) ? "YES" : "NO")}. No destructive authority is granted.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A caller-requested cancellation fails this filter and is reported by the general
            // catch as unavailable, not rethrown.
            return PelralorConnectivityWitnessResult.Unverified(null, null, "PELRALOR witness timed out. Timeout is UNKNOWN, not local-network failure, and grants no destructive authority.");
        }
        catch (Exception ex)
        {
            return PelralorConnectivityWitnessResult.Unverified(null, null, $"PELRALOR witness was unavailable: {ex.Message}. Endpoint failure is UNKNOWN and grants no destructive authority.");
        }
    }
}
