using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyriLio.Platform.Services.Licensing;

/// <summary>
/// PELRALOR's platform API, the host the updater and the connectivity witness use. The setting SYRILIO_API_BASE_URL points it at
/// another host (the stand-in in stubs/ on a development machine).
/// </summary>
internal static class PelralorApi
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading, which is the shape
    /// the anonymous request objects are sent in.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The variable is read on every call. Trailing slashes are trimmed so Endpoint never produces
    /// "//api".
    /// </summary>
    internal static string BaseUrl => (Environment.GetEnvironmentVariable("SYRILIO_API_BASE_URL") ?? "https://api.pelralor.com").TrimEnd('/');

    internal static Uri Endpoint(string relativePath) => new(BaseUrl + "/api/platform/" + relativePath, UriKind.Absolute);

    /// <summary>
    /// Every call makes a new client, so callers hold the result in a static field rather than
    /// calling this per request.
    /// </summary>
    internal static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Reads a JSON body; a body that is not the expected JSON throws <see cref="JsonException"/>.</summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        => await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false)
           ?? throw new JsonException("The PELRALOR service returned an empty response.");
}
