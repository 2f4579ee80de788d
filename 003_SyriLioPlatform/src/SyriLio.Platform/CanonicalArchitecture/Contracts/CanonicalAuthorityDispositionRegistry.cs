namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

/// <summary>
/// Prevents parallel mission, evidence, acceptance, execution, or command lineages from
/// silently recognizing one another. A phase may expose an additional EVBEDEX authority, but
/// Genesis remains classified as fossil/offline evidence until a separately accepted
/// reconciliation contract maps specific evidence into the supported EVBEDEX lineage.
/// </summary>
public static class CanonicalAuthorityDispositionRegistry
{
    /// <summary>
    /// Built once per process. Status is a plain string, so any check against "RUNTIME_WIRED" or
    /// "SOURCE_FOSSIL_NOT_RUNTIME_WIRED" must match the exact text and casing.
    /// </summary>
    public static IReadOnlyList<AuthorityDisposition> MissionImplementations { get; } =
    [
        new(
            "EVBEDEX-MISSION-SPINE",
            "EvbedexMissionEngine / EvbedexMissionLedgerStore",
            "RUNTIME_WIRED",
            "App.MissionEngine and App.MissionLedgerStore",
            "Candidate canonical mission authority; migration still requires exact identity, bookmark, verdict, and resume qualification."),
        new(
            "GENESIS-MISSION-SPINE",
            "GenesisMissionEngine / GenesisMissionLedgerStore",
            "SOURCE_FOSSIL_NOT_RUNTIME_WIRED",
            "No production composition-root reference found in PASS19 source",
            "Never silently preferred, deleted, or admitted. Any discovered Genesis mission identity is legacy evidence input requiring explicit reconciliation against EVBEDEX identity.")
    ];
}

/// <summary>
/// Positional record, so two dispositions are equal only when all five strings match, including the
/// free-text evidence and disposition.
/// </summary>
public sealed record AuthorityDisposition(
    string AuthorityId,
    string Implementation,
    string Status,
    string SourceEvidence,
    string GoverningDisposition);
