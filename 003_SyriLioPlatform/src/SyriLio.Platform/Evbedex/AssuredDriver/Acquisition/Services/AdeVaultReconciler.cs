/*
 * Tries to reuse a package left in a vault folder by reading its metadata.json and validation.json
 * and checking them against the requested dependency. It then re-hashes every listed file from
 * disk. The first failed check returns null; success returns a copy of the stored metadata rebound
 * to the caller's dependency id and vault path. Only JSON parse errors are caught here, so I/O
 * errors and cancellation reach the caller.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Services;

/// <summary>
/// Reuses a package that an earlier run exported and validated into the same vault folder, after
/// re-proving it: its metadata names the same INF and kind, its validation record passed, and every
/// file still has the recorded length and SHA-256. Anything else is not reused.
/// </summary>
internal static class AdeVaultReconciler
{
    public static async Task<AdePackageResult?> TryReuseAsync(
        DriverDependency dependency,
        string vaultPath,
        CancellationToken cancellationToken)
    {
        string metadataPath = Path.Combine(vaultPath, "metadata.json");
        string validationPath = Path.Combine(vaultPath, "validation.json");
        // Both files must exist; either one missing means nothing to reuse.
        if (!File.Exists(metadataPath) || !File.Exists(validationPath))
            return null;

        AdePackageResult? stored;
        try
        {
            stored = JsonSerializer.Deserialize<AdePackageResult>(await File.ReadAllTextAsync(metadataPath, cancellationToken));
            using JsonDocument validation = JsonDocument.Parse(await File.ReadAllTextAsync(validationPath, cancellationToken));
            // The Validated property must be the JSON literal true; a string "true" or a missing
            // property rejects the package.
            if (!validation.RootElement.TryGetProperty("Validated", out JsonElement validated) || validated.ValueKind != JsonValueKind.True)
                return null;
        }
        catch (JsonException)
        {
            return null;
        }

        // The INF comparison ignores case and trims only the dependency's name. The file list must
        // include at least one .inf entry and one .cat entry.
        if (stored is null ||
            !stored.Validated ||
            stored.Kind != dependency.Kind ||
            !string.Equals(stored.InfName, dependency.InstalledInf?.Trim(), StringComparison.OrdinalIgnoreCase) ||
            stored.Files.Count == 0 ||
            !stored.Files.Any(file => file.RelativePath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) ||
            !stored.Files.Any(file => file.RelativePath.EndsWith(".cat", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        foreach (AdeFileHash file in stored.Files)
        {
            // Each resolved path must begin with the vault's full path, so an entry such as
            // "..\other\x.inf" that resolves outside the vault rejects the package.
            string path = Path.GetFullPath(Path.Combine(vaultPath, file.RelativePath));
            if (!path.StartsWith(Path.GetFullPath(vaultPath), StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                return null;

            await using FileStream stream = File.OpenRead(path);
            // Convert.ToHexString emits upper-case hex, so the comparison ignores case to accept a
            // recorded hash in either case.
            string hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            // Both the length and the SHA-256 must match the recorded values; one changed file
            // rejects the whole package.
            if (stream.Length != file.Length || !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
        }

        // The with-expression keeps every stored field, including the file hashes, and replaces
        // only the dependency id, vault path and message.
        return stored with
        {
            DependencyId = dependency.DependencyId,
            VaultPath = vaultPath,
            Message = $"Validated Driver Vault package reused; {stored.Files.Count} file hashes re-verified."
        };
    }
}
