// Stand-in for PELRALOR's API (api.pelralor.com), which cannot be reached from here. It is not the
// real service and holds no release key: its update envelopes are signed with a key of its own, so
// SyriLio's release authority rejects them, as it must. Start it on this machine and point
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

app.Run();
