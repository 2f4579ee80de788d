/*
 * Runs the boot sequence as an ordered series of notifications through the stageChanged callback
 * and folds the outcomes into an EvbedexBootResult. The four precomputed assessments are only
 * reported: each becomes a single state whose title, semantic key and lifecycle follow one
 * boolean. Then four caller-supplied probes run in a fixed order, each announced before it runs
 * and reported after. Presentation-only states open the run, mark the middle and close it. Finally
 * BootAcceptanceEvaluator combines the assessments with the four probe outcomes, and the switch
 * helpers turn its disposition into the last state's title, semantic key and lifecycle.
 */
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.Boot;
public sealed class EvbedexBootCoordinator
{
    // Keep public boot lifecycle emissions sparse. Internal readiness remains complete;
    // presentation emits only major narrative transitions so the UI does not spam stories.
    private const string StartupSessionCursor = "BOOT.STARTUP_SESSION";
    /// <summary>
    /// Presentation states use these cursor keys as their first argument, keeping them apart from
    /// the "BT-" action ids used by the probe stages.
    /// </summary>
    private const string EventBusPresentationCursor = "BOOT.EVENT_BUS_PRESENTATION";
    private const string InterpretationPresentationCursor = "BOOT.INTERPRETATION_PRESENTATION";
    private const string WorkspacePresentationCursor = "BOOT.WORKSPACE_PRESENTATION";

    /// <summary>
    /// Every stageChanged call is awaited before the next step, so emissions reach the callback
    /// strictly in sequence. A callback that throws ends the run with no result. The token is only
    /// passed to the probe delegates; this method never checks it itself.
    /// </summary>
    public async Task<EvbedexBootResult> RunAsync(
        BootStartupInfrastructureAssessment startupInfrastructureAssessment,
        BootAuthorityPreflightResult authorityPreflight,
        BootCurrentMachineAssessment currentMachineAssessment,
        ProvisioningResumeDecision provisioningResumeDecision,
        Func<CancellationToken, Task<bool>> establishDriveAwareness,
        Func<CancellationToken, Task<bool>> initializeInstrumentation,
        Func<CancellationToken, Task<bool>> resolveTelemetryReadiness,
        Func<CancellationToken, Task<bool>> establishHardwareTruth,
        Func<EvbedexBootState, Task> stageChanged,
        CancellationToken cancellationToken = default)
    {
        // Validating everything first means a missing argument fails before any state is emitted,
        // so the listener never sees a partial sequence.
        ArgumentNullException.ThrowIfNull(startupInfrastructureAssessment);
        ArgumentNullException.ThrowIfNull(authorityPreflight);
        ArgumentNullException.ThrowIfNull(currentMachineAssessment);
        ArgumentNullException.ThrowIfNull(provisioningResumeDecision);
        ArgumentNullException.ThrowIfNull(establishDriveAwareness);
        ArgumentNullException.ThrowIfNull(initializeInstrumentation);
        ArgumentNullException.ThrowIfNull(resolveTelemetryReadiness);
        ArgumentNullException.ThrowIfNull(establishHardwareTruth);
        ArgumentNullException.ThrowIfNull(stageChanged);

        // Opens the story with the first presentation state, then pauses briefly before the
        // assessment states follow.
        await EmitPresentationStageAsync(
            stageChanged, StartupSessionCursor, EvbedexBootStage.Starting, "EVBEDEX Startup Session Opened",
            "SyriLio EVBEDEX interface is booting up. We're getting everything ready for you.", "boot.session.opened");

        // HardInfrastructureReady alone drives the ready flag, the title, the semantic key and
        // Verified versus Degraded. The narrative joins Summary and Detail with "; ", so "A" and
        // "B" become "A; B".
        await stageChanged(new EvbedexBootState("BOOT.STARTUP_INFRASTRUCTURE", EvbedexBootStage.Starting,
            startupInfrastructureAssessment.HardInfrastructureReady ? "Startup Infrastructure Adjudicated" : "Startup Infrastructure Hold",
            startupInfrastructureAssessment.Summary + "; " + startupInfrastructureAssessment.Detail, startupInfrastructureAssessment.HardInfrastructureReady,
            true, true, string.Empty, startupInfrastructureAssessment.HardInfrastructureReady ? "boot.startup_infrastructure.verified" : "boot.startup_infrastructure.hold",
            startupInfrastructureAssessment.HardInfrastructureReady ? SystoryLifecycleState.Verified : SystoryLifecycleState.Degraded, false));

        // The summary is always appended, but the leading sentence changes with
        // ReconciliationEligible, so a hold still carries the preflight's own explanation.
        await stageChanged(new EvbedexBootState("BOOT.AUTHORITY_PREFLIGHT", EvbedexBootStage.Starting,
            authorityPreflight.ReconciliationEligible ? "Boot Authority Preflight Verified" : "Boot Authority Reconciliation Hold",
            authorityPreflight.ReconciliationEligible
                ? "Privilege, continuity, mission identity, and required predecessor bookmark checks admit startup reconciliation. " + authorityPreflight.Summary
                : "Startup reconciliation is held because authority preconditions are not proven. " + authorityPreflight.Summary,
            authorityPreflight.ReconciliationEligible, true, true, string.Empty,
            authorityPreflight.ReconciliationEligible ? "boot.authority_preflight.verified" : "boot.authority_preflight.hold",
            authorityPreflight.ReconciliationEligible ? SystoryLifecycleState.Verified : SystoryLifecycleState.Degraded, false));

        // The ready flag, title and lifecycle follow BootAdmissionEligible. The semantic key comes
        // from Classification separately through ResolveCurrentMachineSemantic.
        var currentMachineAdmissible = currentMachineAssessment.BootAdmissionEligible;
        await stageChanged(new EvbedexBootState("BOOT.CURRENT_MACHINE", EvbedexBootStage.Starting,
            currentMachineAdmissible ? "Current Machine Classified" : "Current Machine Classification Hold",
            currentMachineAssessment.Detail, currentMachineAdmissible, true, true, string.Empty,
            ResolveCurrentMachineSemantic(currentMachineAssessment.Classification),
            currentMachineAdmissible ? SystoryLifecycleState.Verified : SystoryLifecycleState.Degraded, false));

        // Reconciliation needs both flags. For example, an eligible preflight with a machine whose
        // ReconciliationEligible is false gives "Mission Reconciliation Not Admitted" with
        // Degraded. Only this state reports Completed rather than Verified on success.
        var reconciled = authorityPreflight.ReconciliationEligible && currentMachineAssessment.ReconciliationEligible;
        await stageChanged(new EvbedexBootState("BOOT.MISSION_RECONCILIATION", EvbedexBootStage.Starting,
            reconciled ? "Mission Reconciliation Adjudicated" : "Mission Reconciliation Not Admitted",
            provisioningResumeDecision.ResumeProvisioning
                ? $"Provisioning reconciliation selected {provisioningResumeDecision.Route} at checkpoint {provisioningResumeDecision.Checkpoint}. {provisioningResumeDecision.Reason}"
                : provisioningResumeDecision.Reason, reconciled, true, true, string.Empty,
            reconciled ? "boot.mission_reconciliation.adjudicated" : "boot.mission_reconciliation.not_admitted",
            reconciled ? SystoryLifecycleState.Completed : SystoryLifecycleState.Degraded, false));

        // These two presentation states are emitted without running any check, so they always
        // report ready.
        await EmitPresentationStageAsync(
            stageChanged, EventBusPresentationCursor, EvbedexBootStage.EventArchitecture, "Engineering Event Bus Online",
            "EVBEDEX established the engineering event stream.", "boot.event_bus.presentation_online");
        await EmitPresentationStageAsync(
            stageChanged, InterpretationPresentationCursor, EvbedexBootStage.Interpretation, "Interpretation Center Online",
            "Owner, Engineering, and Matrix interpretation channels are online.", "boot.interpretation.presentation_online");

        // Drive awareness is the only probe run through RunOwnedStageAsync, so it is the only one
        // whose exceptions become a false result instead of leaving this method.
        var drivesReady = await RunOwnedStageAsync(
            stageChanged, "BT-0200", EvbedexBootStage.DriveAwareness, "Drive Awareness",
            "EVBEDEX is capturing the connected storage state.",
            "EVBEDEX captured the connected storage state.",
            "Drive awareness completed with partial evidence.",
            "boot.drive_awareness.started", "boot.drive_awareness.verified", "boot.drive_awareness.degraded",
            establishDriveAwareness, cancellationToken);

        // Instrumentation, telemetry and hardware truth each emit a start state and a finish state
        // sharing the same action id. The finish state's ready flag carries the probe's result.
        await stageChanged(new EvbedexBootState("BT-0300", EvbedexBootStage.InstrumentationDiscovery,
            "Instrumentation Discovery",
            "EVBEDEX is opening instrumentation providers and discovering sensors.", false, false, false, "BT-0300",
            "", SystoryLifecycleState.Started, false));
        // No try/catch surrounds this call, so an exception from the delegate propagates out of
        // RunAsync after only the start state was emitted.
        var instrumentationReady = await initializeInstrumentation(cancellationToken);
        await stageChanged(new EvbedexBootState("BT-0300", EvbedexBootStage.InstrumentationDiscovery,
            instrumentationReady ? "Instrumentation Discovery Ready" : "Instrumentation Discovery Degraded",
            instrumentationReady ? "Instrumentation discovery reached a terminal ready state." : "Instrumentation discovery reached a bounded degraded state.",
            instrumentationReady, false, false, "BT-0300",
            "",
            SystoryLifecycleState.Started, false));

        await stageChanged(new EvbedexBootState("BT-0410", EvbedexBootStage.Telemetry,
            "Telemetry Readiness", "EVBEDEX is waiting for the first coherent telemetry report.", false, false, false,
            "BT-0410", "", SystoryLifecycleState.Started, false));
        // Telemetry runs only after instrumentation finishes; the order of these awaits is the
        // order the listener sees.
        var telemetryReady = await resolveTelemetryReadiness(cancellationToken);
        await stageChanged(new EvbedexBootState("BT-0410", EvbedexBootStage.Telemetry,
            telemetryReady ? "Telemetry Ready" : "Telemetry Degraded",
            telemetryReady ? "Telemetry produced and verified its first coherent startup report." : "Telemetry reached its bounded degraded disposition.",
            telemetryReady, false, false, "BT-0410",
            "",
            SystoryLifecycleState.Started, false));

        await stageChanged(new EvbedexBootState("BT-0510", EvbedexBootStage.HardwareTruth,
            "Hardware Truth",
            "EVBEDEX is establishing canonical hardware truth from verified startup evidence.", false, false, false, "BT-0510",
            "", SystoryLifecycleState.Started, false));
        // Hardware truth is the last probe, and its result feeds both the acceptance evaluation
        // and the returned record.
        var hardwareTruthReady = await establishHardwareTruth(cancellationToken);
        await stageChanged(new EvbedexBootState("BT-0510", EvbedexBootStage.HardwareTruth,
            hardwareTruthReady ? "Hardware Truth Established" : "Hardware Truth Degraded",
            hardwareTruthReady ? "EVBEDEX established an authoritative understanding of this computer." : "Hardware Truth reached a bounded degraded disposition.",
            hardwareTruthReady, false, false, "BT-0510",
            "",
            SystoryLifecycleState.Started, false));

        // These constants go into the result's DriverTruthReady and
        // DriverDependencyIntelligenceReady positions; no check in this method sets them.
        const bool driverTruthIsReady = false;
        const bool ddiIsReady = false;
        // The closing presentation state is emitted before acceptance is evaluated, so it appears
        // even when the final disposition is not ready.
        await EmitPresentationStageAsync(
            stageChanged, WorkspacePresentationCursor, EvbedexBootStage.Workspace, "Engineering Workspace Ready",
            "EVBEDEX completed the ordered startup lifecycle.", "boot.workspace.presentation_ready");

        // The disposition and the successor flag come entirely from the evaluator; this method
        // only maps and reports them.
        var acceptance = BootAcceptanceEvaluator.Evaluate(
            startupInfrastructureAssessment, authorityPreflight, currentMachineAssessment,
            provisioningResumeDecision, drivesReady, instrumentationReady, telemetryReady, hardwareTruthReady);
        // Five parts are joined with "; " in this order: acceptance summary, the three assessment
        // summaries, then acceptance detail. The same string goes to the final state and the
        // returned record.
        var readinessDetail = $"{acceptance.Summary}; {startupInfrastructureAssessment.Summary}; {authorityPreflight.Summary}; {currentMachineAssessment.Summary}; {acceptance.Detail}";
        // Only this state passes SuccessorEligible as its last argument; every earlier state
        // passes false.
        await stageChanged(new EvbedexBootState("BT-0610", EvbedexBootStage.Ready, ResolveBootAcceptanceTitle(acceptance.Disposition), readinessDetail, acceptance.FullyVerified, true, true, "BT-0610",
            ResolveBootAcceptanceSemantic(acceptance.Disposition), ResolveBootAcceptanceLifecycle(acceptance.Disposition), acceptance.SuccessorEligible));
        // The record is positional, so this argument order must match EvbedexBootResult's
        // parameters: telemetry, instrumentation, hardware truth, driver truth, dependency
        // intelligence, then drives.
        return new EvbedexBootResult(
            telemetryReady,
            instrumentationReady,
            hardwareTruthReady,
            driverTruthIsReady,
            ddiIsReady,
            drivesReady,
            acceptance.Disposition,
            acceptance.SuccessorEligible,
            readinessDetail);
    }

    /// <summary>
    /// Any disposition not listed, including future members, falls to the held title.
    /// </summary>
    private static string ResolveBootAcceptanceTitle(BootAcceptanceDisposition disposition) => disposition switch
    {
        BootAcceptanceDisposition.VerifiedReady => "Mission State Ready",
        BootAcceptanceDisposition.ReadyWithDegradedNonBlockingCoverage => "Mission Ready - Degraded Coverage",
        BootAcceptanceDisposition.ConflictingEvidence => "Mission Readiness Conflict",
        BootAcceptanceDisposition.Failed => "Mission Readiness Failed",
        _ => "Mission Readiness Held"
    };

    /// <summary>
    /// The default arm gives the insufficient-evidence hold key, mirroring the title switch above.
    /// </summary>
    private static string ResolveBootAcceptanceSemantic(BootAcceptanceDisposition disposition) => disposition switch
    {
        BootAcceptanceDisposition.VerifiedReady => "boot.acceptance.ready.verified",
        BootAcceptanceDisposition.ReadyWithDegradedNonBlockingCoverage => "boot.acceptance.ready.degraded_non_blocking",
        BootAcceptanceDisposition.ConflictingEvidence => "boot.acceptance.conflicting_evidence",
        BootAcceptanceDisposition.Failed => "boot.acceptance.failed",
        _ => "boot.acceptance.hold.insufficient_evidence"
    };

    /// <summary>
    /// Only VerifiedReady maps to Verified and only Failed maps to Failed.
    /// Ready-with-degraded-coverage, conflicting evidence and any other value all become Degraded.
    /// </summary>
    private static SystoryLifecycleState ResolveBootAcceptanceLifecycle(BootAcceptanceDisposition disposition) => disposition switch
    {
        BootAcceptanceDisposition.VerifiedReady =>
            SystoryLifecycleState.Verified,
        BootAcceptanceDisposition.Failed =>
            SystoryLifecycleState.Failed,
        _ =>
            SystoryLifecycleState.Degraded
    };

    /// <summary>
    /// Unlisted classifications map to "not_evaluated", so a newly added classification produces
    /// that key until an arm is added.
    /// </summary>
    private static string ResolveCurrentMachineSemantic(BootMachineClassification classification) => classification switch
    {
        BootMachineClassification.OrdinaryPreProvisionMachine => "boot.current_machine.pre_provision_candidate",
        BootMachineClassification.ActiveSyriLioProvisioningMission => "boot.current_machine.active_mission",
        BootMachineClassification.SealedSyriLioProvisioningMission => "boot.current_machine.sealed_mission",
        BootMachineClassification.Windows11WithUnprovenSyriLioProvenance => "boot.current_machine.windows11_provenance_unproven",
        BootMachineClassification.ConflictingEvidence => "boot.current_machine.conflicting",
        BootMachineClassification.Uncertain => "boot.current_machine.uncertain",
        _ => "boot.current_machine.not_evaluated"
    };

    /// <summary>
    /// Brackets one probe with a start state and a finish state under the same action id. The
    /// probe's outcome picks the title suffix, the narrative, the semantic key and Verified versus
    /// Degraded.
    /// </summary>
    private static async Task<bool> RunOwnedStageAsync(
        Func<EvbedexBootState, Task> stageChanged,
        string actionId,
        EvbedexBootStage stage,
        string title,
        string startingNarrative,
        string verifiedNarrative,
        string degradedNarrative,
        string startedSemantic,
        string verifiedSemantic,
        string degradedSemantic,
        Func<CancellationToken, Task<bool>> operation,
        CancellationToken cancellationToken)
    {
        await stageChanged(new EvbedexBootState(actionId, stage, title, startingNarrative, false, false, true, actionId,
            startedSemantic, SystoryLifecycleState.Started, false));
        bool verified;
        try
        {
            // The token is passed through; a cancellation surfacing as an exception is caught
            // below like any other failure.
            verified = await operation(cancellationToken);
        }
        catch
        {
            // Any exception, including OperationCanceledException, is treated as a degraded
            // outcome, so the finish state is still emitted and boot continues.
            verified = false;
        }

        // For example, title "Drive Awareness" with a false result emits "Drive Awareness
        // Degraded" with the degraded narrative and semantic key.
        await stageChanged(new EvbedexBootState(actionId, stage,
            verified ? title + " Ready" : title + " Degraded", verified ? verifiedNarrative : degradedNarrative,
            verified, false, true, actionId, verified ? verifiedSemantic : degradedSemantic,
            verified ? SystoryLifecycleState.Verified : SystoryLifecycleState.Degraded, false));
        return verified;
    }

    /// <summary>
    /// Presentation states always report ready with a Completed lifecycle and pass an empty action
    /// id.
    /// </summary>
    private static async Task EmitPresentationStageAsync(
        Func<EvbedexBootState, Task> stageChanged,
        string cursorKey,
        EvbedexBootStage stage,
        string title,
        string narrative,
        string eventSemanticKey)
    {
        await stageChanged(new EvbedexBootState(cursorKey, stage, title, narrative, true, false, true, string.Empty,
            eventSemanticKey, SystoryLifecycleState.Completed, false));
        // Each presentation emission adds a 120 ms pause. The delay does not take the cancellation
        // token, so it always runs to completion.
        await Task.Delay(120);
    }
}
