/*
 * Seven rehydration results. Verified is member zero, so a default-initialised value reads as
 * Verified.
 */
namespace SyriLio.Platform.CanonicalArchitecture.Evidence;

public enum MissionEvidenceRehydrationDisposition
{
    Verified,
    Missing,
    IdentityConflict,
    IntegrityFailure,
    ContractConflict,
    UnsafeLocator,
    UnsupportedSchema,
}
