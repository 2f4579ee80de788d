/*
 * Three reconciliation outcomes. Agreement is member zero and therefore the default value.
 */
namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

public enum MissionAuthorityReconciliationOutcome
{
    Agreement,
    NoAuthoritativeLegacyIdentity,
    ConflictingEvidenceReconciliationRequired,
}
