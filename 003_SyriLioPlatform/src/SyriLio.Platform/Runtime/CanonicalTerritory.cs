using SyriLio.Platform.Diagnostics;

namespace SyriLio.Platform.Runtime;

/// <summary>
/// Immutable topology facts used to admit new runtime paths. Legacy paths are
/// historical import sources, not rehydration targets.
/// </summary>
public sealed record CanonicalTerritory(
    string Name,
    string CandidatePath,
    string Purpose,
    string ProtectionExpectation,
    CanonicalProtectionClass ProtectionClass,
    bool AuthorityBearing,
    bool AcceptedEvidenceEligible,
    bool NormalRehydrationEligible);
