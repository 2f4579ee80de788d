/*
 * Rehydrates a mission evidence bookmark from disk and verifies it. The bookmark JSON is found
 * under the evidence-acceptance root, then checked for matching identities, a supported schema and
 * its own embedded SHA-256. Next the accepted verdict it names is loaded and checked, the verdict
 * is matched against the bookmark's predecessor boundary, and each referenced evidence file is
 * re-read and re-hashed. Each check returns a result carrying a disposition instead of throwing,
 * and the outer catch maps stray exceptions to IntegrityFailure. Schema "1.0" takes a legacy path
 * that finds the verdict beside the bookmark without a verdict digest, while "2.0" needs an exact
 * verdict locator, a verdict digest and a full contract and temporal envelope.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.CanonicalArchitecture.Contracts;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.CanonicalArchitecture.Evidence;

public sealed class MissionEvidenceBookmarkRehydrator
{
    public const string CurrentBookmarkSchemaVersion = "2.0";

    /// <summary>
    /// Used both to deserialize bookmarks and verdicts and to serialize the bookmark for
    /// HashCanonical, so changing naming, indentation or null handling here changes every
    /// recomputed bookmark digest, and previously stored bookmarks would then fail integrity.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Checks run from cheapest to costliest, and the first failure returns. A Verified result is
    /// produced only at the end, after every evidence reference has been resolved and hashed, so a
    /// caller never receives a partial evidence list.
    /// </summary>
    public MissionEvidenceRehydrationResult Rehydrate(string missionIdentity, string bookmarkIdentity)
    {
        if (string.IsNullOrWhiteSpace(missionIdentity) || string.IsNullOrWhiteSpace(bookmarkIdentity))
        {
            return Fail(MissionEvidenceRehydrationDisposition.IdentityConflict, "Mission and bookmark identities are required.");
        }

        try
        {
            var path = ResolveBookmarkPath(missionIdentity, bookmarkIdentity);
            if (path is null)
            {
                return Fail(MissionEvidenceRehydrationDisposition.Missing, "Mission Evidence Bookmark is missing: " + bookmarkIdentity);
            }

            var bookmark = JsonSerializer.Deserialize<MissionEvidenceBookmark>(File.ReadAllText(path), JsonOptions);
            if (bookmark is null)
            {
                return Fail(MissionEvidenceRehydrationDisposition.IntegrityFailure, "Mission Evidence Bookmark could not be deserialized.");
            }

            // The identities inside the file must equal the requested ones ordinally, because
            // SafeSegment can map different identities to the same file name.
            if (!string.Equals(bookmark.BookmarkIdentity, bookmarkIdentity, StringComparison.Ordinal) ||
                !string.Equals(bookmark.MissionIdentity, missionIdentity, StringComparison.Ordinal))
            {
                return Fail(
                    MissionEvidenceRehydrationDisposition.IdentityConflict,
                    "Mission Evidence Bookmark identity does not match the requested mission/bookmark boundary.",
                    bookmark);
            }

            // Only the exact strings "1.0" and "2.0" pass, so for example "2" or "2.0.0" is
            // rejected as UnsupportedSchema.
            if (bookmark.BookmarkSchemaVersion is not ("1.0" or CurrentBookmarkSchemaVersion))
            {
                return Fail(
                    MissionEvidenceRehydrationDisposition.UnsupportedSchema,
                    "Unsupported Mission Evidence Bookmark schema: " + bookmark.BookmarkSchemaVersion,
                    bookmark);
            }

            var declaredBookmark = NormalizeSha256(bookmark.BookmarkIntegrityIdentity);
            // The digest is recomputed over a copy whose integrity field is an empty string, which
            // still serializes because only nulls are skipped. A declared digest matches only if
            // it was computed over that same form.
            var recomputedBookmark = HashCanonical(bookmark with { BookmarkIntegrityIdentity = string.Empty });
            if (!FixedDigestEquals(declaredBookmark, recomputedBookmark))
            {
                return Fail(MissionEvidenceRehydrationDisposition.IntegrityFailure, "Mission Evidence Bookmark integrity verification failed.", bookmark);
            }

            var verdictLoad = LoadAcceptedVerdict(bookmark, path);
            // Both conditions are checked because the load reports failure through its
            // disposition, and Verified must also come with a verdict.
            if (verdictLoad.Disposition != MissionEvidenceRehydrationDisposition.Verified || verdictLoad.Verdict is null)
            {
                return Fail(verdictLoad.Disposition, verdictLoad.Detail, bookmark);
            }

            var verdict = verdictLoad.Verdict;
            var relationship = ValidateBoundaryRelationship(bookmark, verdict);
            if (relationship is not null)
            {
                return relationship;
            }

            var legacy = string.Equals(bookmark.BookmarkSchemaVersion, "1.0", StringComparison.Ordinal);
            var rehydrated = new List<RehydratedAcceptedEvidence>(bookmark.EvidenceReferences.Count);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reference in bookmark.EvidenceReferences)
            {
                // Uniqueness is by the namespace, id and class triple. The same EvidenceId under
                // two different classes is allowed, but a repeated triple fails the whole
                // rehydration.
                var identityKey = $"{reference.Identity.Namespace}|{reference.Identity.EvidenceId}|{reference.Identity.EvidenceClass}";
                if (!seen.Add(identityKey))
                {
                    return Fail(MissionEvidenceRehydrationDisposition.IdentityConflict, "Duplicate accepted evidence identity in bookmark: " + reference.Identity.EvidenceId, bookmark, verdict);
                }

                // This is a case-insensitive substring match, so ids or paths such as "LatestScan"
                // or "report-latest.json" are rejected as well.
                if (ContainsLatestToken(reference.Identity.EvidenceId) || ContainsLatestToken(reference.LocatorAtAcceptance.RelativePath))
                {
                    return Fail(MissionEvidenceRehydrationDisposition.UnsafeLocator, "Mission-accepted evidence may not resolve through Latest: " + reference.Identity.EvidenceId, bookmark, verdict);
                }

                string evidencePath;
                try
                {
                    // Locator resolution is delegated to the security policy, with legacy
                    // compatibility only for 1.0 bookmarks. Any exception it raises becomes
                    // UnsafeLocator carrying the exception's message.
                    evidencePath = CanonicalEvidenceSecurityPolicy.ResolveAcceptedEvidenceLocator(
                        reference.LocatorAtAcceptance,
                        allowLegacyV1Compatibility: legacy);
                }
                catch (Exception exception)
                {
                    return Fail(MissionEvidenceRehydrationDisposition.UnsafeLocator, exception.Message, bookmark, verdict);
                }

                if (!File.Exists(evidencePath))
                {
                    return Fail(MissionEvidenceRehydrationDisposition.Missing, "Accepted evidence is missing: " + reference.Identity.EvidenceId, bookmark, verdict);
                }

                // The whole file is read into memory once. The same bytes are hashed and then kept
                // in the result, so the caller gets exactly the content that was verified.
                var bytes = File.ReadAllBytes(evidencePath);
                var actualDigest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
                // The declared digest may carry a "SHA256:" prefix, while the computed one is
                // uppercase hex without a prefix.
                if (!FixedDigestEquals(NormalizeSha256(reference.Identity.Integrity.Digest), actualDigest))
                {
                    return Fail(MissionEvidenceRehydrationDisposition.IntegrityFailure, "Accepted evidence integrity failed: " + reference.Identity.EvidenceId, bookmark, verdict);
                }

                rehydrated.Add(new RehydratedAcceptedEvidence(reference.Identity, reference.LocatorAtAcceptance, evidencePath, actualDigest, bytes));
            }

            return new MissionEvidenceRehydrationResult(
                MissionEvidenceRehydrationDisposition.Verified,
                legacy
                    ? "Rehydrated legacy bookmark " + bookmark.BookmarkIdentity + " by exact registered path and immutable evidence identity."
                    : $"Rehydrated bookmark {bookmark.BookmarkIdentity} with exact verdict and {rehydrated.Count} immutable evidence object(s).",
                bookmark,
                verdict,
                rehydrated,
                LegacyV1Compatibility: legacy);
        }
        catch (Exception exception)
        {
            // Exceptions that escape the steps above, such as I/O or JSON errors, land here
            // without bookmark context, so LegacyV1Compatibility is false.
            return Fail(MissionEvidenceRehydrationDisposition.IntegrityFailure, exception.Message);
        }
    }

    /// <summary>
    /// Picks the verdict identity, resolves the verdict file, checks its digest for v2, and
    /// deserializes it. Every failure comes back as a disposition with a null verdict.
    /// </summary>
    private static AcceptanceVerdictLoad LoadAcceptedVerdict(MissionEvidenceBookmark bookmark, string bookmarkPath)
    {
        if (bookmark.AcceptanceVerdictIds.Count == 0)
        {
            return new AcceptanceVerdictLoad(MissionEvidenceRehydrationDisposition.IdentityConflict, "Bookmark contains no accepted verdict identity.", null);
        }

        var isLegacy = string.Equals(
            bookmark.BookmarkSchemaVersion,
            "1.0",
            StringComparison.Ordinal);
        // For legacy bookmarks the list must hold exactly one id: with more than one,
        // SingleOrDefault throws and Rehydrate's outer catch reports IntegrityFailure. For v2 the
        // explicit AcceptedVerdictIdentity is used, and it must also appear in the list.
        var verdictIdentity = (isLegacy
            ? bookmark.AcceptanceVerdictIds.SingleOrDefault()
            : bookmark.AcceptedVerdictIdentity) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(verdictIdentity) ||
            !bookmark.AcceptanceVerdictIds.Contains(verdictIdentity, StringComparer.Ordinal))
        {
            return new AcceptanceVerdictLoad(
                MissionEvidenceRehydrationDisposition.IdentityConflict,
                "Bookmark accepted-verdict identity is incomplete or inconsistent.",
                null);
        }

        string verdictPath;
        if (isLegacy)
        {
            // A legacy verdict is expected beside the bookmark file as "<verdictId>.json", for
            // example Bookmarks/V-1.json.
            verdictPath = Path.Combine(Path.GetDirectoryName(bookmarkPath)!, verdictIdentity + ".json");
        }
        else
        {
            if (bookmark.AcceptedVerdictLocator is null)
            {
                return new AcceptanceVerdictLoad(
                    MissionEvidenceRehydrationDisposition.IdentityConflict,
                    "Bookmark v2 requires an exact accepted-verdict locator.",
                    null);
            }

            try
            {
                verdictPath = CanonicalEvidenceSecurityPolicy.ResolveAcceptedEvidenceLocator(
                    bookmark.AcceptedVerdictLocator,
                    allowLegacyV1Compatibility: false);
            }
            catch (Exception exception)
            {
                return new AcceptanceVerdictLoad(MissionEvidenceRehydrationDisposition.UnsafeLocator, exception.Message, null);
            }
        }

        if (!File.Exists(verdictPath))
        {
            return new AcceptanceVerdictLoad(MissionEvidenceRehydrationDisposition.Missing, "Accepted verdict is missing: " + verdictIdentity, null);
        }

        // Only v2 verifies the verdict file's digest, and it hashes the raw file bytes rather than
        // a canonical re-serialization, so any reformatting of the file breaks the match.
        if (!isLegacy)
        {
            var declaredDigest = NormalizeSha256(bookmark.AcceptedVerdictIntegrityIdentity);
            var actualDigest = Sha256File(verdictPath);
            if (!FixedDigestEquals(declaredDigest, actualDigest))
            {
                return new AcceptanceVerdictLoad(
                    MissionEvidenceRehydrationDisposition.IntegrityFailure,
                    "Accepted verdict integrity failed: " + verdictIdentity,
                    null);
            }
        }

        var verdict = JsonSerializer.Deserialize<AcceptanceVerdict>(File.ReadAllText(verdictPath), JsonOptions);
        if (verdict is null)
        {
            return new AcceptanceVerdictLoad(MissionEvidenceRehydrationDisposition.IntegrityFailure, "Accepted verdict could not be deserialized.", null);
        }

        return new AcceptanceVerdictLoad(MissionEvidenceRehydrationDisposition.Verified, "Accepted verdict loaded.", verdict);
    }

    /// <summary>
    /// Returns null when the verdict and bookmark agree, and otherwise returns the failure result
    /// that Rehydrate passes straight back.
    /// </summary>
    private static MissionEvidenceRehydrationResult? ValidateBoundaryRelationship(MissionEvidenceBookmark bookmark, AcceptanceVerdict verdict)
    {
        // For a bookmark without AcceptedVerdictIdentity, as in legacy 1.0, the fallback makes the
        // verdict-id comparison pass trivially. The mission identity and the predecessor action
        // must still match.
        if (!string.Equals(verdict.VerdictId, bookmark.AcceptedVerdictIdentity ?? verdict.VerdictId, StringComparison.Ordinal) ||
            !string.Equals(verdict.MissionIdentity, bookmark.MissionIdentity, StringComparison.Ordinal) ||
            !string.Equals(verdict.ActionIdentity, bookmark.PredecessorActionIdentity, StringComparison.Ordinal))
        {
            return Fail(MissionEvidenceRehydrationDisposition.IdentityConflict, "Accepted verdict identity does not match the mission predecessor boundary.", bookmark, verdict);
        }

        // Only a Verified outcome that names a legal successor lets the bookmark act as a boundary
        // to continue from.
        if (verdict.Outcome != AcceptanceOutcome.Verified || string.IsNullOrWhiteSpace(verdict.LegalSuccessorIdentity))
        {
            return Fail(MissionEvidenceRehydrationDisposition.ContractConflict, "Bookmark predecessor verdict is not a verified successor-admitting verdict.", bookmark, verdict);
        }

        // The v2 envelope needs all six fields present, and each must equal its counterpart in the
        // verdict exactly, including the timestamp and boot number.
        if (string.Equals(bookmark.BookmarkSchemaVersion, CurrentBookmarkSchemaVersion, StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(bookmark.AcceptanceContractId) ||
                string.IsNullOrWhiteSpace(bookmark.AcceptanceContractVersion) ||
                string.IsNullOrWhiteSpace(bookmark.CorrelationId) ||
                bookmark.AcceptedUtc is null ||
                bookmark.AcceptedBootNumber is null ||
                string.IsNullOrWhiteSpace(bookmark.AuthorizedSuccessorIdentity))
            {
                return Fail(MissionEvidenceRehydrationDisposition.ContractConflict, "Bookmark v2 temporal/contract/successor envelope is incomplete.", bookmark, verdict);
            }

            if (!string.Equals(bookmark.AcceptanceContractId, verdict.AcceptanceContractId, StringComparison.Ordinal) ||
                !string.Equals(bookmark.AcceptanceContractVersion, verdict.AcceptanceContractVersion, StringComparison.Ordinal) ||
                !string.Equals(bookmark.CorrelationId, verdict.CorrelationId, StringComparison.Ordinal) ||
                bookmark.AcceptedUtc.Value != verdict.AdjudicatedUtc ||
                bookmark.AcceptedBootNumber != verdict.BootNumber ||
                !string.Equals(bookmark.AuthorizedSuccessorIdentity, verdict.LegalSuccessorIdentity, StringComparison.Ordinal))
            {
                return Fail(
                    MissionEvidenceRehydrationDisposition.ContractConflict,
                    "Bookmark v2 contract, temporal lineage, or authorized successor does not match its exact accepted verdict.",
                    bookmark,
                    verdict);
            }
        }

        return null;
    }

    /// <summary>
    /// The Missions/&lt;mission&gt;/Bookmarks location is tried first and
    /// ScanPrepare/&lt;mission&gt; second. If both hold a file, the canonical one wins, and null is
    /// returned when neither exists.
    /// </summary>
    private static string? ResolveBookmarkPath(string missionIdentity, string bookmarkIdentity)
    {
        var safeMission = SafeSegment(missionIdentity);
        var safeBookmark = SafeSegment(bookmarkIdentity) + ".json";
        var canonical = Path.Combine(
            RuntimePaths.EvidenceAcceptance,
            "Missions",
            safeMission,
            "Bookmarks",
            safeBookmark);
        if (File.Exists(canonical))
        {
            return canonical;
        }

        var corrected = Path.Combine(
            RuntimePaths.EvidenceAcceptance,
            "ScanPrepare",
            safeMission,
            safeBookmark);
        return File.Exists(corrected) ? corrected : null;
    }

    public static CanonicalLocator BuildProtectedLocator(string path, string territory)
        => CanonicalEvidenceSecurityPolicy.BuildAcceptedEvidenceLocator(path, territory);

    private static bool ContainsLatestToken(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Contains("Latest", StringComparison.OrdinalIgnoreCase);

    private static string HashCanonical(MissionEvidenceBookmark bookmark)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(bookmark, JsonOptions));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>
    /// Trims the value and strips a case-insensitive "SHA256:" prefix of seven characters, so "
    /// sha256:AB12 " becomes "AB12". A null value becomes empty, which FixedDigestEquals then
    /// rejects.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var normalized = (value ?? string.Empty).Trim();
        return normalized.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)
            ? normalized[7..]
            : normalized;
    }

    /// <summary>
    /// Different lengths or an empty expected value return false at once, so a missing digest never
    /// matches. Upper-casing both sides makes hex case irrelevant before the fixed-time byte
    /// comparison.
    /// </summary>
    private static bool FixedDigestEquals(string expected, string actual)
    {
        if (expected.Length != actual.Length || expected.Length == 0)
        {
            return false;
        }

        var expectedBytes = Encoding.ASCII.GetBytes(expected.ToUpperInvariant());
        var actualBytes = Encoding.ASCII.GetBytes(actual.ToUpperInvariant());
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }

    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading. Enums are read
    /// and written as strings, and null properties are omitted when writing, which affects the
    /// canonical hash.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Each invalid file-name character is replaced with '_', for example "a:b" becomes "a_b" where
    /// ':' is invalid on the running platform. The value is also trimmed, so distinct identities
    /// can collapse to one segment.
    /// </summary>
    private static string SafeSegment(string value)
    {
        var safe = value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        return safe;
    }

    /// <summary>
    /// A failure result always carries an empty evidence list. The legacy flag is set only when a
    /// bookmark with schema "1.0" is supplied.
    /// </summary>
    private static MissionEvidenceRehydrationResult Fail(
        MissionEvidenceRehydrationDisposition disposition,
        string detail,
        MissionEvidenceBookmark? bookmark = null,
        AcceptanceVerdict? verdict = null)
        => new(
            disposition,
            detail,
            bookmark,
            verdict,
            Array.Empty<RehydratedAcceptedEvidence>(),
            LegacyV1Compatibility: string.Equals(bookmark?.BookmarkSchemaVersion, "1.0", StringComparison.Ordinal));


    /// <summary>
    /// Carries the verdict-loading outcome back to Rehydrate, which turns non-Verified dispositions
    /// into its own failure result.
    /// </summary>
    private sealed record AcceptanceVerdictLoad(
        MissionEvidenceRehydrationDisposition Disposition,
        string Detail,
        AcceptanceVerdict? Verdict);
}
