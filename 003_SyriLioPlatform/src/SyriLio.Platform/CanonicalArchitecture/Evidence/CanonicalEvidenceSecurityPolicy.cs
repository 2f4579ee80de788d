/*
 * Guards where mission-accepted evidence may be written and how its locators resolve back to disk.
 * DemandEvidenceSealReady checks that the protected root and Evidence directories exist and that
 * Evidence and the Owner Vault do not nest. DemandNewAcceptedEvidencePath builds on that with a
 * containment check and the Evidence territory's classification. BuildAcceptedEvidenceLocator
 * turns a checked path into a version "2.0" locator relative to the protected root, and
 * ResolveAcceptedEvidenceLocator maps a locator back, re-running those checks. Every rejection
 * throws InvalidOperationException.
 */
using SyriLio.Platform.CanonicalArchitecture.Contracts;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.CanonicalArchitecture.Evidence;

public static class CanonicalEvidenceSecurityPolicy
{
    /// <summary>
    /// Authority written into every locator built here; ResolveAcceptedEvidenceLocator resolves it
    /// against RuntimePaths.ProtectedRoot.
    /// </summary>
    public const string ProtectedPathAuthority = "EVBEDEX_PROTECTED_ROOT";
    /// <summary>
    /// Resolved against RuntimePaths.EvbedexRoot, and only when the caller passes
    /// allowLegacyV1Compatibility as true.
    /// </summary>
    public const string LegacyRuntimePathAuthority = "EVBEDEX_RUNTIME_ROOT";

    public static IReadOnlyList<CanonicalProtectionClass> FrozenProtectionClasses { get; } =
    [
        CanonicalProtectionClass.PublicSigned,
        CanonicalProtectionClass.MachineSealed,
        CanonicalProtectionClass.OwnerProtected,
        CanonicalProtectionClass.EvidenceSealed,
        CanonicalProtectionClass.PelralorRestricted
    ];

    public static void DemandEvidenceSealReady()
    {
        if (!Directory.Exists(RuntimePaths.ProtectedRoot) || !Directory.Exists(RuntimePaths.Evidence))
        {
            throw new InvalidOperationException(
                "Canonical protected Evidence skeleton is not present. Qualify the protected directory/ACL boundary before committing mission-accepted evidence.");
        }

        var evidence = Path.GetFullPath(RuntimePaths.Evidence);
        var owner = Path.GetFullPath(RuntimePaths.OwnerVault);
        // Both directions are tested so that neither tree may contain the other; identical paths
        // also count as overlapping.
        if (IsWithin(evidence, owner) || IsWithin(owner, evidence))
        {
            throw new InvalidOperationException("Canonical Evidence and Owner Vault boundaries must not overlap.");
        }
    }

    public static void DemandNewAcceptedEvidencePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Readiness runs first, so a missing skeleton or an overlap is reported before any
        // containment failure.
        DemandEvidenceSealReady();
        var full = Path.GetFullPath(path);
        EnsureContained(Path.GetFullPath(RuntimePaths.Evidence), full, "Mission-accepted evidence must live inside the canonical Evidence territory.");
        // Beyond containment, the registry entry must be EvidenceSealed, authority-bearing and
        // accepted-evidence eligible.
        var territory = CanonicalTerritoryRegistry.Get("Evidence");
        if (territory.ProtectionClass != CanonicalProtectionClass.EvidenceSealed
            || !territory.AuthorityBearing || !territory.AcceptedEvidenceEligible)
        {
            throw new InvalidOperationException("Canonical Evidence territory is not classified as EvidenceSealed accepted-evidence authority.");
        }
    }

    public static CanonicalLocator BuildAcceptedEvidenceLocator(string path, string territory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(territory);
        DemandNewAcceptedEvidencePath(path);
        var full = Path.GetFullPath(path);
        // The relative path is taken from the protected root, not the Evidence directory, which
        // matches the root the resolver combines it with. For example, if Evidence is
        // <root>/Evidence, then <root>/Evidence/a.json yields "Evidence/a.json".
        var evidence = Path.GetFullPath(RuntimePaths.ProtectedRoot);
        return new CanonicalLocator(
            ProtectedPathAuthority,
            territory,
            Path.GetRelativePath(evidence, full),
            "2.0");
    }

    public static string ResolveAcceptedEvidenceLocator(
        CanonicalLocator locator,
        bool allowLegacyV1Compatibility)
    {
        ArgumentNullException.ThrowIfNull(locator);
        if (string.Equals(locator.PathAuthority, ProtectedPathAuthority, StringComparison.Ordinal))
        {
            var resolvedProtected = ResolveContained(
                RuntimePaths.ProtectedRoot,
                locator.RelativePath,
                "Protected evidence locator escapes the canonical protected root.");
            // Re-validates the result, so a locator that stays inside the protected root but
            // points outside Evidence is still rejected.
            DemandNewAcceptedEvidencePath(resolvedProtected);
            return resolvedProtected;
        }
        if (allowLegacyV1Compatibility
            && string.Equals(locator.PathAuthority, LegacyRuntimePathAuthority, StringComparison.Ordinal))
        {
            // The legacy path is only checked for containment under the EVBEDEX root; no seal
            // readiness or territory classification is applied.
            return ResolveContained(
                RuntimePaths.EvbedexRoot,
                locator.RelativePath,
                "Legacy evidence locator escapes the registered EVBEDEX runtime root.");
        }
        // Reached when the authority is legacy but compatibility was not allowed.
        if (string.Equals(locator.PathAuthority, LegacyRuntimePathAuthority, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Mission Evidence Bookmark v2 may not grant authority from the legacy EVBEDEX runtime root.");
        }
        throw new InvalidOperationException("Untrusted evidence path authority: " + locator.PathAuthority);
    }

    /// <summary>
    /// Matches the two owner authority names case-insensitively, unlike the ordinal comparisons
    /// used for locator authorities.
    /// </summary>
    public static bool IsOwnerEditableAuthority(string pathAuthority) =>
        string.Equals(pathAuthority, "OWNER_VAULT", StringComparison.OrdinalIgnoreCase)
        || string.Equals(pathAuthority, "OWNER_DOCUMENTS", StringComparison.OrdinalIgnoreCase);

    private static string ResolveContained(string root, string relativePath, string message)
    {
        // A rooted relative path is refused because Path.Combine would discard the root and return
        // it unchanged.
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException(message);
        }
        var fullRoot = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        EnsureContained(fullRoot, full, message);
        return full;
    }

    private static bool IsWithin(string candidate, string boundaryRoot)
    {
        var fullCandidate = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(boundaryRoot));
        // Trailing separators are trimmed and one separator is appended before the prefix test.
        // This way /data/ev matches /data/ev/x but not /data/evidence.
        return string.Equals(fullCandidate, fullRoot, StringComparison.OrdinalIgnoreCase)
            || fullCandidate.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the same case-insensitive rule as IsWithin but throws with the given message instead
    /// of returning false.
    /// </summary>
    private static void EnsureContained(string root, string path, string message)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!string.Equals(fullRoot, full, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(message);
        }
    }
}
