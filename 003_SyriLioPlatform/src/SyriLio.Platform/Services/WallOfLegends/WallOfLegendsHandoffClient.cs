using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyriLio.Platform.Services.WallOfLegends;

/// <summary>
/// Completion declaration supplied by the endpoint provisioning orchestration.
/// The endpoint provider is a computed projection of this authoritative state.
/// </summary>
public sealed record WallOfLegendsCompletionDeclaration(
    string FinalStepId,
    string MissionStatus,
    string OperationalState,
    bool Windows11ProvisioningVerified,
    bool PostProvisionNetworkResetVerified);

/// <summary>
/// Explicitly allow-listed machine metadata suitable for public Hall display.
/// Do not serialize an IHardwareInfo, WMI collection, username, path, network,
/// serial number, barcode, token, or raw exception object into this contract.
/// Callers must pass already-sanitized displayable values.
/// </summary>
public sealed record WallOfLegendsPublicProfile(
    string MachineName,
    string ScreenName,
    int? ApproximateSystemYear,
    string MachineType,
    bool IsCustomBuilt,
    string Manufacturer,
    string Model,
    string Processor,
    string Memory,
    string Graphics,
    string Storage,
    string Windows);

/// <summary>
/// Sent as-is with Web JSON defaults, so every property name becomes a camelCase field on the wire.
/// Renaming a property changes the contract.
/// </summary>
public sealed record WallOfLegendsHandoffRequest(
    string LicenseKey,
    string HardwareHash,
    int FingerprintVersion,
    string ClientVersion,
    WallOfLegendsCompletionDeclaration Completion,
    WallOfLegendsPublicProfile Profile);

/// <summary>
/// Also read back from the server answer. JoinUri and ExpiresAt stay null when the answer omits
/// them.
/// </summary>
public sealed record WallOfLegendsHandoffResult(
    bool Success,
    string Outcome,
    string Message,
    Uri? JoinUri = null,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// Client of PELRALOR's Wall of Legends handoff service. The server verifies the licence proof and
/// answers a short-lived join URI, or an outcome word that the Settings window explains.
/// </summary>
public sealed class WallOfLegendsApiClient
{
    /// <summary>
    /// Shared across instances like the licensing clients, with the same 20-second timeout.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = Licensing.PelralorApi.CreateClient();
    private readonly HttpClient _httpClient;

    public WallOfLegendsApiClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
    }

    public async Task<WallOfLegendsHandoffResult> CreateHandoffAsync(WallOfLegendsHandoffRequest request, CancellationToken cancellationToken = default)
    {
        var endpoint = Licensing.PelralorApi.Endpoint("wall-of-legends/handoffs");
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsJsonAsync(endpoint, request, Licensing.PelralorApi.Json, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Transport failures and timeouts, including caller cancellation, are reported as
            // "unavailable" rather than thrown.
            return new WallOfLegendsHandoffResult(false, "unavailable", "The Wall of Legends service could not be reached. " + exception.Message);
        }

        using (response)
        {
            try
            {
                // The body is read whatever the status, because the server may send a structured
                // outcome with an error status.
                var result = await response.Content.ReadFromJsonAsync<WallOfLegendsHandoffResult>(Licensing.PelralorApi.Json, cancellationToken).ConfigureAwait(false);
                // A non-success status never yields Success or a join URI, whatever the body
                // claims. The outcome word and message are kept for display.
                if (result is not null)
                    return response.IsSuccessStatusCode ? result : result with { Success = false, JoinUri = null };
            }
            catch (JsonException)
            {
            }

            // Reached when the body is null or unreadable, e.g. "answered HTTP 502 without a
            // readable result."
            return new WallOfLegendsHandoffResult(false, "unavailable", $"The Wall of Legends service answered HTTP {(int)response.StatusCode} without a readable result.");
        }
    }
}
