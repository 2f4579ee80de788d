using System.Net.Http;
using System.Net.Http.Json;

namespace SyriLio.Platform.Services.Licensing;

public sealed record DesktopCheckoutResult(string CheckoutUrl, string PurchaseToken);

/// <summary>Outcome is one of pending, processing, fulfilled, fulfillment-failed (or another terminal word).</summary>
public sealed record DesktopPurchaseStatus(string Outcome, string? ActivationLicenseKey);

/// <summary>
/// Client of PELRALOR's desktop purchase service: creates the hosted Tier 1 checkout and reads its
/// fulfilment status. Unreachable service: <see cref="HttpRequestException"/>; unreadable answer:
/// <see cref="System.Text.Json.JsonException"/>.
/// </summary>
public sealed class DesktopPurchaseClient
{
    /// <summary>
    /// One client per process, shared by every instance that is not given its own. It carries the
    /// 20-second timeout from CreateClient.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = PelralorApi.CreateClient();
    private readonly HttpClient _httpClient;

    /// <summary>
    /// An injected client is used as given. This class never disposes either the injected or the
    /// shared client.
    /// </summary>
    public DesktopPurchaseClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
    }

    public async Task<DesktopCheckoutResult> CreateCheckoutAsync(
        string plan,
        string email,
        string firstName,
        string lastName,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            PelralorApi.Endpoint("purchases/checkout"),
            new { plan, email, firstName, lastName },
            PelralorApi.Json,
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, before the body is read, so an
        // error body is never parsed as a checkout result.
        response.EnsureSuccessStatusCode();
        return await PelralorApi.ReadAsync<DesktopCheckoutResult>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<DesktopPurchaseStatus> GetStatusAsync(string purchaseToken, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            PelralorApi.Endpoint("purchases/" + Uri.EscapeDataString(purchaseToken) + "/status"),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await PelralorApi.ReadAsync<DesktopPurchaseStatus>(response, cancellationToken).ConfigureAwait(false);
    }
}
