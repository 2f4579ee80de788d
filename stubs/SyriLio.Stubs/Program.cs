// Stand-in for PELRALOR's API (api.pelralor.com), which cannot be reached from here. It is not the
// real service and holds no release key: its update envelopes are signed with a key of its own, so
// SyriLio's release authority rejects them, as it must. The licence service always refuses, the
// purchase service opens a checkout that stays unpaid, and the Wall of Legends refuses every handoff
// (no licence it could verify exists); nothing here makes a key or a licence. Start it on this machine and point
// SYRILIO_API_BASE_URL at it, e.g. `dotnet run --project stubs/SyriLio.Stubs --urls http://127.0.0.1:5080`.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

using var signingKey = RSA.Create(3072);
var packages = new Dictionary<string, byte[]>(StringComparer.Ordinal);

// GET /api/platform/updates/manifest: a newer stable release for the caller's architecture.
app.MapGet("/api/platform/updates/manifest", (string? channel, string? currentVersion, string? architecture, HttpRequest request) =>
{
    var parts = (currentVersion ?? "1.0.0").Split('-', '+')[0].Split('.');
    if (parts.Length != 3 || !parts.All(p => int.TryParse(p, out _)))
        return Results.BadRequest("currentVersion must be a semantic version.");

    var version = $"{parts[0]}.{parts[1]}.{int.Parse(parts[2]) + 1}";
    var releaseId = "stub-" + version;
    var package = packages.TryGetValue(releaseId, out var existing)
        ? existing
        : packages[releaseId] = RandomNumberGenerator.GetBytes(64 * 1024);

    var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
    {
        ["releaseId"] = releaseId,
        ["version"] = version,
        ["channel"] = channel ?? "stable",
        ["publishedUtc"] = DateTimeOffset.UtcNow,
        ["minimumCurrentVersion"] = "1.0.0",
        ["allowedCurrentVersions"] = Array.Empty<string>(),
        ["minimumOsBuild"] = 0,
        ["architecture"] = architecture ?? "x64",
        ["packageUrl"] = $"{request.Scheme}://{request.Host}/api/platform/updates/packages/{releaseId}",
        ["packageSize"] = package.LongLength,
        ["sha256"] = Convert.ToHexString(SHA256.HashData(package)),
        ["signingCertificateThumbprint"] = Convert.ToHexString(SHA1.HashData(signingKey.ExportSubjectPublicKeyInfo())),
        ["mandatory"] = false,
        ["restartRequired"] = false,
        ["rolloutPercent"] = 100,
        ["rollbackSupported"] = true,
        ["releaseNotes"] = new[] { "Stand-in release served by stubs/SyriLio.Stubs." }
    });

    return Results.Json(new
    {
        schemaVersion = 1,
        signatureAlgorithm = "RSA-PSS-SHA256",
        payloadBase64 = Convert.ToBase64String(payload),
        manifestSignature = Convert.ToBase64String(signingKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
    });
});

// GET /api/platform/updates/packages/{releaseId}: the bytes named by an earlier manifest.
app.MapGet("/api/platform/updates/packages/{releaseId}", (string releaseId) =>
    packages.TryGetValue(releaseId, out var package)
        ? Results.Bytes(package, "application/octet-stream")
        : Results.NotFound());

// POST /api/platform/licenses/activate: the licence server refuses every activation.
app.MapPost("/api/platform/licenses/activate", () => Results.Json(
    new { authorized = false, failureCode = "NOT_AUTHORIZED", message = "This licence key is not authorized for this computer." },
    statusCode: StatusCodes.Status403Forbidden));

// POST /api/platform/purchases/checkout, GET /api/platform/purchases/{token}/status: a checkout is
// created, and its payment is never completed.
var checkouts = new HashSet<string>(StringComparer.Ordinal);
app.MapPost("/api/platform/purchases/checkout", (HttpRequest request) =>
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    lock (checkouts) checkouts.Add(token);
    return Results.Json(new { checkoutUrl = $"{request.Scheme}://{request.Host}/checkout/{token}", purchaseToken = token });
});
app.MapGet("/api/platform/purchases/{token}/status", (string token) =>
{
    lock (checkouts)
        return checkouts.Contains(token)
            ? Results.Json(new { outcome = "unpaid", activationLicenseKey = (string?)null })
            : Results.NotFound();
});
app.MapGet("/checkout/{token}", (string token) =>
    Results.Text("SyriLio stand-in checkout " + token + ": this stand-in takes no payment.", "text/plain"));

// POST /api/platform/wall-of-legends/handoffs: refused, as no licence here was ever authorized.
app.MapPost("/api/platform/wall-of-legends/handoffs", () => Results.Json(
    new { success = false, outcome = "not-entitled", message = "No licence authorized by the licence server backs this request." },
    statusCode: StatusCodes.Status403Forbidden));

// GET /ping.txt: the connectivity witness's exact plain-text token.
app.MapGet("/ping.txt", () => Results.Text("PELRALOR_OK", "text/plain"));

app.Run();
