/*
 * Turns elevation, pre-Boot infrastructure, continuity authority, current-machine classification
 * and the provisioning-resume decision into one acceptance result for the current process.
 * Evaluate first derives the resume-task requirement, then runs hard gates in a fixed order:
 * conflict, elevation, infrastructure, authority and machine eligibility, then a required resume
 * task. The first gate that fails returns a result that is not successor-eligible and has empty
 * degraded coverage. Only when every gate passes do the four verification flags and an advisory
 * resume task build the degraded-coverage list, which picks degraded-ready or verified-ready.
 * Every result is built through Create.
 */
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Converts explicit authority proof plus action-neutral targeted facts into EVBEDEX's
/// acceptance posture. This type performs no Drive probing and owns no parallel Boot
/// relative to the EVBEDEX Boot action.
/// </summary>
public static class BootAcceptanceEvaluator
{
    /// <summary>
    /// The four reference arguments must be non-null. The four bool flags never block acceptance;
    /// they only add names to degraded coverage once every hard gate has passed.
    /// </summary>
    public static BootAcceptanceResult Evaluate(
        BootStartupInfrastructureAssessment startupInfrastructureAssessment,
        BootAuthorityPreflightResult authorityPreflight,
        BootCurrentMachineAssessment currentMachineAssessment,
        ProvisioningResumeDecision provisioningResumeDecision,
        bool driveAwarenessVerified,
        bool instrumentationVerified,
        bool telemetryVerified,
        bool hardwareTruthVerified)
    {
        ArgumentNullException.ThrowIfNull(startupInfrastructureAssessment);
        ArgumentNullException.ThrowIfNull(authorityPreflight);
        ArgumentNullException.ThrowIfNull(currentMachineAssessment);
        ArgumentNullException.ThrowIfNull(provisioningResumeDecision);

        // Resolved before any gate so that every result, including conflicts and holds, reports
        // the requirement.
        var resumeTaskRequirement = ResolveResumeTaskRequirement(
            currentMachineAssessment,
            provisioningResumeDecision);

        // Conflict is checked before elevation, so it takes precedence: a non-elevated process
        // with a conflicting mission identity gets ConflictingEvidence, not Failed.
        if (authorityPreflight.MissionIdentityDisposition == BootMissionIdentityDisposition.Conflict ||
            authorityPreflight.BookmarkDisposition == BootBookmarkDisposition.Conflict ||
            currentMachineAssessment.Classification == BootMachineClassification.ConflictingEvidence)
        {
            return Create(
                BootAcceptanceDisposition.ConflictingEvidence,
                successorEligible: false,
                resumeTaskRequirement,
                authorityPreflight.StartupResumeTaskVerified,
                [],
                "Boot evidence conflicts across durable mission identity, exact predecessor " +
                "evidence, or current machine/provenance classification. Conflict is preserved " +
                "and no successor is admitted.");
        }

        // Missing elevation is the only case that yields Failed; the other blocking cases below
        // are holds.
        if (!authorityPreflight.ProcessTokenElevated)
        {
            return Create(
                BootAcceptanceDisposition.Failed,
                successorEligible: false,
                resumeTaskRequirement,
                authorityPreflight.StartupResumeTaskVerified,
                [],
                "The current SyriLio process token is not elevated. Privileged mission execution " +
                "is not authorized.");
        }

        // Pre-Boot infrastructure is a hard prerequisite equal to elevation and continuity
        // authority.
        if (!startupInfrastructureAssessment.HardInfrastructureReady)
        {
            // The infrastructure assessment's Summary and Detail are appended to the detail text,
            // joined by "; ".
            return Create(
                BootAcceptanceDisposition.HoldInsufficientEvidence,
                successorEligible: false,
                resumeTaskRequirement,
                authorityPreflight.StartupResumeTaskVerified,
                [],
                "Required pre-BT startup infrastructure is not fully established. " +
                startupInfrastructureAssessment.Summary + "; " +
                startupInfrastructureAssessment.Detail);
        }

        // Elevation is already proven here, so through ReconciliationEligible this holds when
        // continuity is unusable or the bookmark is anything other than Verified or NotRequired;
        // it also holds when the machine is not admission-eligible.
        if (!authorityPreflight.ContinuityAuthorityUsable ||
            authorityPreflight.BookmarkDisposition == BootBookmarkDisposition.Missing ||
            !authorityPreflight.ReconciliationEligible ||
            !currentMachineAssessment.BootAdmissionEligible)
        {
            return Create(
                BootAcceptanceDisposition.HoldInsufficientEvidence,
                successorEligible: false,
                resumeTaskRequirement,
                authorityPreflight.StartupResumeTaskVerified,
                [],
                "Required Boot authority or current-machine evidence is unavailable, missing, " +
                "quarantined, or not sufficiently proven. EVBEDEX remains on hold rather than " +
                "inventing Mission Ready.");
        }

        // A required resume task blocks acceptance until it is verified; an advisory one
        // only degrades coverage.
        if (resumeTaskRequirement == BootResumeTaskRequirement.Required &&
            !authorityPreflight.StartupResumeTaskVerified)
        {
            // The condition guarantees the task is unverified, so the literal false matches the
            // preflight value.
            return Create(
                BootAcceptanceDisposition.HoldInsufficientEvidence,
                successorEligible: false,
                resumeTaskRequirement,
                resumeTaskVerified: false,
                [],
                "The active mission currently depends on reboot/logon continuation, but " +
                "startup-resume task verification failed. " +
                authorityPreflight.StartupResumeTaskDetail);
        }

        // Names are added in a fixed order and then joined with ", " into the detail text. For
        // example, if drive awareness and telemetry are unverified, the result is "DriveAwareness,
        // Telemetry" with disposition ReadyWithDegradedNonBlockingCoverage.
        var degradedCoverage = new List<string>();

        if (!driveAwarenessVerified)
        {
            degradedCoverage.Add("DriveAwareness");
        }

        if (!instrumentationVerified)
        {
            degradedCoverage.Add("Instrumentation");
        }

        if (!telemetryVerified)
        {
            degradedCoverage.Add("Telemetry");
        }

        if (!hardwareTruthVerified)
        {
            degradedCoverage.Add("HardwareTruth");
        }

        // A Required task that is unverified has already returned a hold above. Here only an
        // Advisory task can be unverified, and it degrades coverage rather than blocking.
        if (resumeTaskRequirement == BootResumeTaskRequirement.Advisory &&
            !authorityPreflight.StartupResumeTaskVerified)
        {
            degradedCoverage.Add("StartupResumeTask");
        }

        // Both ready dispositions set successorEligible to true; they differ only in whether any
        // coverage name was collected.
        if (degradedCoverage.Count > 0)
        {
            return Create(
                BootAcceptanceDisposition.ReadyWithDegradedNonBlockingCoverage,
                successorEligible: true,
                resumeTaskRequirement,
                authorityPreflight.StartupResumeTaskVerified,
                degradedCoverage,
                "All hard Boot authority requirements are satisfied. Non-blocking degraded " +
                "coverage remains: " + string.Join(", ", degradedCoverage) + ". The next " +
                "mission action must continue to apply its own action-relative prerequisites.");
        }

        // This is reached when all four flags are true and the resume task is verified or
        // NotRequired. An unverified task with a NotRequired requirement still ends up here.
        return Create(
            BootAcceptanceDisposition.VerifiedReady,
            successorEligible: true,
            resumeTaskRequirement,
            authorityPreflight.StartupResumeTaskVerified,
            [],
            "All hard Boot authority requirements and registered startup evidence are verified " +
            "for the current legal destination.");
    }

    /// <summary>
    /// Mapping by classification: Sealed gives NotRequired; Active with ResumeProvisioning set
    /// gives Required; Active without it, or OrdinaryPreProvisionMachine, gives Advisory; every
    /// other classification gives NotRequired.
    /// </summary>
    private static BootResumeTaskRequirement ResolveResumeTaskRequirement(
        BootCurrentMachineAssessment currentMachineAssessment,
        ProvisioningResumeDecision provisioningResumeDecision)
    {
        // A sealed provisioning mission needs no resume task.
        if (currentMachineAssessment.Classification ==
            BootMachineClassification.SealedSyriLioProvisioningMission)
        {
            return BootResumeTaskRequirement.NotRequired;
        }

        var activeProvisioningMission =
            currentMachineAssessment.Classification ==
            BootMachineClassification.ActiveSyriLioProvisioningMission;

        // Both conditions are needed. An active mission that is not resuming provisioning falls
        // through to Advisory.
        if (activeProvisioningMission && provisioningResumeDecision.ResumeProvisioning)
        {
            return BootResumeTaskRequirement.Required;
        }

        if (activeProvisioningMission ||
            currentMachineAssessment.Classification ==
                BootMachineClassification.OrdinaryPreProvisionMachine)
        {
            return BootResumeTaskRequirement.Advisory;
        }

        return BootResumeTaskRequirement.NotRequired;
    }

    /// <summary>
    /// Forwards its arguments positionally in the record's parameter order, so reordering either
    /// signature changes which field receives which value.
    /// </summary>
    private static BootAcceptanceResult Create(
        BootAcceptanceDisposition disposition,
        bool successorEligible,
        BootResumeTaskRequirement resumeTaskRequirement,
        bool resumeTaskVerified,
        IReadOnlyList<string> degradedCoverage,
        string detail)
    {
        return new BootAcceptanceResult(
            disposition,
            successorEligible,
            resumeTaskRequirement,
            resumeTaskVerified,
            degradedCoverage,
            detail);
    }
}
