using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SyriLio.Platform.Contracts.Licensing;

namespace SyriLio.Platform.Services.Licensing;

/// <summary>Activation client of PELRALOR's licence service. Only a licence the server authorizes is handed on.</summary>
public sealed class LicenseApiClient : ILicenseApiClient
{
    private static readonly HttpClient SharedHttpClient = PelralorApi.CreateClient();
    private readonly HttpClient _httpClient;

    public LicenseApiClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
    }

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, LicenseFingerprint fingerprint, CancellationToken cancellationToken = default)
    {
        // Declared outside the try so that a transport failure becomes a result instead of an
        // exception.
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsJsonAsync(
                PelralorApi.Endpoint("licenses/activate"),
                new { licenseKey, fingerprintVersion = fingerprint.Version, hardwareHash = fingerprint.HardwareHash },
                PelralorApi.Json,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Only transport errors and timeouts become SERVICE_UNAVAILABLE. TaskCanceledException
            // also covers caller cancellation. Other exceptions propagate.
            return new LicenseActivationResult
            {
                FailureCode = "SERVICE_UNAVAILABLE",
                Message = "The SyriLio licence service could not be reached. " + exception.Message
            };
        }

        using (response)
        {
            ActivationResponse? body = null;
            try
            {
                // An unreadable body on an error status is tolerated and the HTTP code is used
                // instead. On a success status the JsonException propagates, and so does an empty
                // body from ReadAsync.
                body = await PelralorApi.ReadAsync<ActivationResponse>(response, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException) when (!response.IsSuccessStatusCode)
            {
            }

            // Authorization needs all three: a success status, Authorized true and a licence. A
            // 200 answer that is authorized but has no licence is treated as refused.
            bool authorized = response.IsSuccessStatusCode && body is { Authorized: true, License: not null };
            return new LicenseActivationResult
            {
                IsAuthorized = authorized,
                License = authorized ? body!.License : null,
                FailureCode = authorized ? null! : body?.FailureCode ?? $"HTTP_{(int)response.StatusCode}",
                Message = body?.Message ?? $"The licence service answered HTTP {(int)response.StatusCode}."
            };
        }
    }

    private sealed record ActivationResponse(bool Authorized, string? FailureCode, string? Message, LicenseInfo? License);
}
