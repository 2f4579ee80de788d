/*
 * Immutable bookmark record with eight required positional values, including verdict ids and
 * evidence references. These are followed by nine optional acceptance details that default to
 * null, so the record can be built from the first eight arguments alone.
 */
using SyriLio.Platform.CanonicalArchitecture.Evidence;

namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

/// <summary>
/// Record equality compares the two lists with their own Equals, which for arrays and List&lt;T&gt;
/// checks references, not contents.
/// </summary>
public sealed record MissionEvidenceBookmark(
    string BookmarkIdentity,
    string BookmarkSchemaVersion,
    string MissionIdentity,
    string PredecessorActionIdentity,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<string> AcceptanceVerdictIds,
    IReadOnlyList<AcceptedEvidenceReference> EvidenceReferences,
    string BookmarkIntegrityIdentity,
    string? AcceptedVerdictIdentity = null,
    CanonicalLocator? AcceptedVerdictLocator = null,
    string? AcceptedVerdictIntegrityIdentity = null,
    string? AcceptanceContractId = null,
    string? AcceptanceContractVersion = null,
    DateTimeOffset? AcceptedUtc = null,
    int? AcceptedBootNumber = null,
    string? CorrelationId = null,
    string? AuthorizedSuccessorIdentity = null);
