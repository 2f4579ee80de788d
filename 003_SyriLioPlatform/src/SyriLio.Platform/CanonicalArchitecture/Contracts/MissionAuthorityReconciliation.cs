/*
 * Immutable record that holds two mission identities, a reconciliation outcome, an evidence
 * summary and the adjudicated mission identity, compared by value.
 */
namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

public sealed record MissionAuthorityReconciliation(
    string ReconciliationId,
    string EvbedexMissionIdentity,
    string GenesisMissionIdentity,
    MissionAuthorityReconciliationOutcome Outcome,
    string EvidenceSummary,
    string AdjudicatedMissionIdentity);
