/*
 * Declares the persisted provisioning vocabulary: ordered checkpoints, how operational state was
 * loaded, the two provisioning routes with their status, and three resume dispositions that share
 * NotApplicable, Eligible and Hold.
 */
using System.Security.Principal;
using System.Text.Json;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>
/// Checkpoints run from None (0) to MissionComplete (13) in declaration order, so comparing values
/// compares position in this list. Inserting a member renumbers every later one.
/// </summary>
public enum ProvisioningCheckpoint
{
    None,
    BaseMachineTruthAssessed,
    RecoveryResourcesSecured,
    CompatibilityConfigurationApplied,
    MediaAcquired,
    MediaVerified,
    MediaMounted,
    NetworkIsolated,
    WindowsSetupLaunched,
    WindowsSetupCommitted,
    PostSetupResumeRequired,
    NetworkRestored,
    PostProvisionFinalizationComplete,
    MissionComplete
}

public enum EvbedexOperationalStateLoadDisposition
{
    Unknown,
    Loaded,
    CreatedFromMissing,
    CorruptQuarantined
}

public enum ProvisioningRoute
{
    PathAStandard,
    PathBLegacyCompatibility
}

public enum ProvisioningRouteStatus
{
    NotAttempted,
    Launched,
    Committed,
    Succeeded,
    Failed
}

public enum ProvisioningExactResumeDisposition
{
    NotApplicable,
    Eligible,
    Hold
}

public enum ProvisioningFinalInstallResumeDisposition
{
    NotApplicable,
    Eligible,
    Hold
}

public enum ProvisioningServicingInterruptionResumeDisposition
{
    NotApplicable,
    Eligible,
    Hold
}
