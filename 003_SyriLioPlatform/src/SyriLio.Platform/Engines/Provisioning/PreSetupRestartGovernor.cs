/*
 * Decides whether a paused mission may resume one exact continuation step after a Windows
 * servicing interruption that happened before Windows Setup. The two static evaluators read only
 * the mission snapshot and the operational state, run no I/O, and return a hold, ready or
 * not-applicable verdict. The instance methods read the shared state from the store, probe Windows
 * servicing where their branch needs it, save the resulting governor phase through the store, and
 * return a decision that matches what they saved. Startup reconciliation, owner-approved restart
 * and a final re-check before resume each read the saved phase and move it forward.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.Provisioning;

/// <summary>
/// Converts a second proven pre-provision servicing interruption into an exact, non-interchangeable
/// restart receipt for the same parked mission continuation.
///
/// This class intentionally does not execute or infer scripts. It records a controlled restart only
/// from a durably parked Mission Engine State, then allows resume only after a later physical boot and
/// a present-tense clear Windows servicing observation. Any missing, cleared, renamed, reordered, or
/// inconclusive authority holds custody instead of choosing an adjacent operation.
/// </summary>
public sealed class PreSetupRestartGovernor
{
    /// <summary>Pure, side-effect-free adjudication of a parked mission against its durable pre-Setup governor receipt.</summary>
    public static PreSetupRestartContinuationTruthDecision EvaluateContinuationTruth(
        SyriLio.Platform.Engines.Mission.EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState state,
        bool windowsSetupCustodyActive,
        bool requireDurableResumeMarker = true)
    {
        // Null inputs throw; every other bad input produces a Hold or NotApplicable verdict
        // instead.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);

        // The PR-0200 restart receipt counts only when a requested boot number was also saved; the
        // flag alone is not enough. This receipt and the governor flag can both be set at once.
        bool proven = state.PreProvisionRestartRequired &&
                      state.PreProvisionRestartRequestedBootNumber is not null;
        bool governed = state.PreSetupRestartGovernorActive;
        // With neither receipt present, the result has Applicable and CanResume false and no
        // continuation step.
        if (!proven && !governed)
            return PreSetupRestartContinuationTruthDecision.NotApplicable("No durable pre-Setup restart continuation receipt is active.");

        // An active governor supplies its own saved continuation, even when the PR-0200 receipt is
        // also present; otherwise the successor is fixed at PR-0210. A blank governor continuation
        // reaches the successor check and is held there.
        string continuation = governed ? state.PreSetupRestartGovernorContinuationStepId : "PR-0210";
        // The mission graph and identity checks run first and do not depend on the boot number.
        // Boot and phase checks below run only when those pass.
        PreSetupRestartContinuationTruthDecision truth = EvaluateParkedSuccessorTruth(
            snapshot,
            state,
            continuation,
            windowsSetupCustodyActive,
            requireDurableResumeMarker);
        if (!truth.CanResume)
            return truth;

        // The PR-0200 path is taken whenever that receipt is present, so the governor phase check
        // below is skipped in that case. Example: requested boot 7 with BootCount 7 holds;
        // BootCount 8 moves on.
        if (proven)
        {
            int requested = state.PreProvisionRestartRequestedBootNumber!.Value;
            if (state.BootCount <= requested)
                return PreSetupRestartContinuationTruthDecision.Hold(
                    continuation,
                    $"PR-0200 requested restart on physical boot {requested}; current boot {state.BootCount} is not later. PR-0210 cannot be admitted yet.");
            // Beyond the graph-edge check, this path also requires that the accepted predecessor
            // is PR-0200 itself.
            if (!string.Equals(snapshot.LastTerminalStepId, "PR-0200", StringComparison.OrdinalIgnoreCase))
                return PreSetupRestartContinuationTruthDecision.Hold(
                    continuation,
                    $"The durable pre-provision restart receipt expects accepted PR-0200; LastTerminal={snapshot.LastTerminalStepId ?? "<none>"}.");
            // Only this path reports a later physical boot as proven; the successor check always
            // reports false.
            return PreSetupRestartContinuationTruthDecision.Ready(
                continuation,
                true,
                $"Later physical boot {state.BootCount} is proven after PR-0200 boot {requested}; {truth.Reason}");
        }

        // On the governor-only path the saved phase must already be ReadyToResume. Earlier phases
        // are never promoted here.
        if (state.PreSetupRestartGovernorPhase != PreSetupRestartGovernorPhase.ReadyToResume)
            return PreSetupRestartContinuationTruthDecision.Hold(
                continuation,
                $"Governor continuation {continuation} is not ReadyToResume; durable phase is {state.PreSetupRestartGovernorPhase}.");

        // With no saved requested boot number this is false, yet the result below can still be
        // Ready: a governed continuation may resume on the same boot.
        bool laterBootProven = state.PreSetupRestartGovernorRequestedBootNumber is int requestedGovernorBoot &&
                               state.BootCount > requestedGovernorBoot;
        // When a requested boot number is saved, the current boot must be strictly higher.
        // Example: requested 3 with BootCount 3 holds; BootCount 4 gives Ready with
        // laterBootProven true.
        if (state.PreSetupRestartGovernorRequestedBootNumber is int requiredGovernorBoot &&
            state.BootCount <= requiredGovernorBoot)
            return PreSetupRestartContinuationTruthDecision.Hold(
                continuation,
                $"Governor restart was requested on physical boot {requiredGovernorBoot}; current boot {state.BootCount} is not later.");

        // Trim removes the trailing space left when no governor evidence is saved.
        return PreSetupRestartContinuationTruthDecision.Ready(
            continuation,
            laterBootProven,
            ("Governor ReadyToResume receipt agrees with parked mission truth. " + truth.Reason + " " + (state.PreSetupRestartGovernorEvidence ?? string.Empty)).Trim());
    }

    /// <summary>
    /// Verifies the parked successor graph without anchoring it to the current physical boot count.
    /// </summary>
    public static PreSetupRestartContinuationTruthDecision EvaluateParkedSuccessorTruth(
        SyriLio.Platform.Engines.Mission.EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState state,
        string expectedContinuation,
        bool windowsSetupCustodyActive,
        bool requireDurableResumeMarker = true)
    {
        // Each check below returns Hold at the first disagreement, so the reason names only the
        // first mismatch found.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(state);
        // A blank expected step is passed through unchanged as the continuation of the Hold.
        if (string.IsNullOrWhiteSpace(expectedContinuation))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "No exact parked continuation step is available for restart adjudication.");

        // An active Setup custody, reported by the caller, blocks resume before any mission data
        // is read.
        if (windowsSetupCustodyActive)
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "Windows Setup custody is active. Pre-Setup restart continuation may not reacquire mission authority while Setup owns installation custody.");
        // Any checkpoint at or past WindowsSetupCommitted counts as crossing the boundary, as does
        // a verified Windows 11 provisioning flag.
        if (state.Windows11ProvisioningVerified ||
            state.ProvisioningCheckpoint >= ProvisioningCheckpoint.WindowsSetupCommitted)
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "The machine has crossed the Windows Setup custody boundary. Pre-Setup restart continuation is no longer admissible.");

        // Both mission ids must be non-blank and equal, ignoring case; a blank id on either side
        // is treated as a conflict.
        if (string.IsNullOrWhiteSpace(snapshot.MissionId) ||
            string.IsNullOrWhiteSpace(state.ActiveMissionId) ||
            !string.Equals(snapshot.MissionId, state.ActiveMissionId, StringComparison.OrdinalIgnoreCase))
            return PreSetupRestartContinuationTruthDecision.Hold(
                expectedContinuation,
                $"Restart continuation mission identity conflict: MissionEngine='{snapshot.MissionId ?? "<none>"}', OperationalState='{state.ActiveMissionId ?? "<none>"}'.");
        // Only a Paused mission qualifies; a running or finished mission is held.
        if (snapshot.Status != SyriLio.Platform.Engines.Mission.EvbedexMissionStatus.Paused)
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"Restart continuation requires a durable Paused boundary; current mission status is {snapshot.Status}.");
        // No step may still own execution. A non-blank CurrentStepId means the mission is not
        // cleanly parked.
        if (!string.IsNullOrWhiteSpace(snapshot.CurrentStepId))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"{snapshot.CurrentStepId} still owns execution. Restart continuation requires Current=<none> before exact successor admission.");
        // The saved next step must name exactly the expected continuation; a null NextStepId fails
        // this check.
        if (!string.Equals(snapshot.NextStepId, expectedContinuation, StringComparison.OrdinalIgnoreCase))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"Durable successor authority is '{snapshot.NextStepId ?? "<none>"}', not exact {expectedContinuation}.");
        // The step that ended last must be recorded, because the graph lookup below is keyed on
        // it.
        if (string.IsNullOrWhiteSpace(snapshot.LastTerminalStepId))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "Restart continuation has no durable accepted predecessor.");
        // The step that ended last and the step that completed last must be the same, so a failed
        // or skipped step that ended after the last completion is rejected.
        if (!string.Equals(snapshot.LastCompletedStepId, snapshot.LastTerminalStepId, StringComparison.OrdinalIgnoreCase))
            return PreSetupRestartContinuationTruthDecision.Hold(
                expectedContinuation,
                $"Restart continuation predecessor is not the last completed mission boundary. LastCompleted='{snapshot.LastCompletedStepId ?? "<none>"}'; LastTerminal='{snapshot.LastTerminalStepId}'.");
        // A null status also matches this negated pattern, so an unknown status is held and shown
        // as "<unknown>".
        if (snapshot.LastTerminalStepStatus is not (
            SyriLio.Platform.Engines.Mission.EvbedexStepStatus.Completed or
            SyriLio.Platform.Engines.Mission.EvbedexStepStatus.AlreadySatisfied))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"Restart predecessor {snapshot.LastTerminalStepId} has terminal status {snapshot.LastTerminalStepStatus?.ToString() ?? "<unknown>"}, not an accepted completion.");
        // Even a completed predecessor must have explicitly granted successor eligibility.
        if (snapshot.LastTerminalSuccessorEligibility != SyriLio.Platform.Engines.Mission.EvbedexSuccessorEligibility.Eligible)
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"Restart predecessor {snapshot.LastTerminalStepId} did not grant successor eligibility: {snapshot.LastTerminalSuccessorEligibility}.");

        // The registered mission graph must contain the predecessor-to-continuation edge, compared
        // without case.
        var registeredSuccessors = SyriLio.Platform.Engines.Mission.ProvisioningSuccessorAdmissionGate.GetRegisteredSuccessors(snapshot.LastTerminalStepId);
        if (!registeredSuccessors.Contains(expectedContinuation, StringComparer.OrdinalIgnoreCase))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, $"Canonical graph does not register {snapshot.LastTerminalStepId} -> {expectedContinuation}. Registered=[{string.Join(",", registeredSuccessors)}].");
        // Resume also needs the accepted Scan/Prepare flag and a non-blank evidence bookmark id.
        if (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "The active mission is missing its accepted Scan/Prepare Mission Evidence Bookmark binding.");
        // The ResumeRequired marker is required only when the caller asks for it, which is the
        // default.
        if (requireDurableResumeMarker && !state.ResumeRequired)
            return PreSetupRestartContinuationTruthDecision.Hold(expectedContinuation, "Operational State does not carry ResumeRequired for the durable restart continuation.");

        // The later-boot flag is always false here; only EvaluateContinuationTruth compares boot
        // numbers.
        return PreSetupRestartContinuationTruthDecision.Ready(
            expectedContinuation,
            laterPhysicalBootObserved: false,
            $"MissionId, bookmark, accepted predecessor {snapshot.LastTerminalStepId}, successor eligibility, and canonical {snapshot.LastTerminalStepId} -> {expectedContinuation} edge all agree.");
    }

    /// <summary>
    /// Every instance method reads governor state from this store, and every phase change it makes
    /// is saved back through it.
    /// </summary>
    private readonly EvbedexOperationalStateStore _store;
    /// <summary>
    /// Delay in seconds passed to shutdown.exe through /t before the restart begins.
    /// </summary>
    private const int RestartDelaySeconds = 5;

    public PreSetupRestartGovernor(EvbedexOperationalStateStore store)
    {
        // A null store fails at construction rather than on the first call.
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Deterministic startup adjudication. It returns NotApplicable without disk I/O when the governor
    /// is idle; active receipts must prove both mission-engine parking and a fresh physical boot.
    /// </summary>
    public async Task<PreSetupRestartGovernorDecision> ReconcileStartupAsync(CancellationToken cancellationToken = default)
    {
        // Fields are read from this one State reference throughout the method.
        EvbedexOperationalState state = _store.State;
        // An idle governor returns at once, without probing Windows and without saving anything.
        if (!state.PreSetupRestartGovernorActive)
            return PreSetupRestartGovernorDecision.NotApplicable();

        string continuation = state.PreSetupRestartGovernorContinuationStepId;
        // The hold is saved before returning, and the decision carries a null continuation because
        // none exists.
        if (string.IsNullOrWhiteSpace(continuation))
        {
            await _store.RecordPreSetupRestartGovernorHoldAsync(
                "Pre-Setup Restart Governor is active but no exact continuation step is durably recorded.",
                cancellationToken);
            return PreSetupRestartGovernorDecision.Hold(
                continuation: null,
                reason: "Pre-Setup Restart Governor is active but no exact continuation step is durably recorded.",
                evidence: "Pre-Setup Restart Governor is active but no exact continuation step is durably recorded.");
        }

        // Once Setup custody has been reached, the governor saves a hold and does no more; it does
        // not probe Windows or compare boot numbers.
        if (state.Windows11ProvisioningVerified ||
            state.ProvisioningCheckpoint >= ProvisioningCheckpoint.WindowsSetupCommitted)
        {
            string reason = "Pre-Setup Restart Governor refuses to operate after Windows Setup custody. Exact continuation " + continuation + " remains blocked for adjudication.";
            await _store.RecordPreSetupRestartGovernorHoldAsync(reason, cancellationToken);
            return PreSetupRestartGovernorDecision.Hold(continuation, reason, reason);
        }

        // Falls back from the requested boot to the observed boot to the current boot. Example:
        // requested null, observed 4, BootCount 5 gives a later boot; if both are null, the result
        // is never a later boot.
        int requestedBoot = state.PreSetupRestartGovernorRequestedBootNumber
                            ?? state.PreSetupRestartGovernorObservedBootNumber
                            ?? state.BootCount;
        bool laterPhysicalBootObserved = state.BootCount > requestedBoot;

        // A saved ready receipt is returned without re-probing or saving.
        // RevalidateReadyToResumeAsync performs the fresh check when the owner actually resumes.
        if (state.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.ReadyToResume)
            return PreSetupRestartGovernorDecision.Ready(
                continuation,
                laterPhysicalBootObserved,
                state.PreSetupRestartGovernorEvidence ?? $"Exact continuation {continuation} was previously verified ready on physical boot {state.BootCount}.");

        // On the same boot, the saved phase decides whether to wait, ask the owner, or probe
        // again.
        if (!laterPhysicalBootObserved)
        {
            // A scheduled restart that has not yet happened waits without probing Windows.
            if (state.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.RestartScheduled)
                return PreSetupRestartGovernorDecision.Waiting(
                    continuation,
                    state.PreSetupRestartGovernorEvidence ?? $"Controlled restart is scheduled from physical boot {requestedBoot}; waiting for a later boot.");
            // A pending owner request is returned as-is without probing Windows.
            if (state.PreSetupRestartGovernorPhase == PreSetupRestartGovernorPhase.AwaitingOwnerRestart)
                return PreSetupRestartGovernorDecision.AwaitingOwner(
                    continuation,
                    state.PreSetupRestartGovernorEvidence ?? "Windows servicing requires restart before exact continuation " + continuation + ".");
            // Any phase other than the ones handled above and Hold is treated as invalid and
            // replaced by a saved hold.
            if (state.PreSetupRestartGovernorPhase != PreSetupRestartGovernorPhase.Hold)
            {
                string reason = $"Pre-Setup Restart Governor has invalid durable phase {state.PreSetupRestartGovernorPhase}.";
                await _store.RecordPreSetupRestartGovernorHoldAsync(reason, cancellationToken);
                return PreSetupRestartGovernorDecision.Hold(continuation, reason, reason);
            }
            // Fall through to the same present-tense Windows observation after an inconclusive or
            // cleared receipt. A bounded mission hold must not freeze the process forever when
            // Windows truth later changes.
        }

        // Reached after a later boot in any phase except ReadyToResume, or on the same boot when
        // the phase is Hold.
        return await ObserveAfterInterruptionAsync(continuation, laterPhysicalBootObserved, cancellationToken);
    }

    /// <summary>Owner-initiated controlled restart for exactly the continuation being preserved.</summary>
    public async Task<PreSetupRestartGovernorDecision> AuthorizeRestartAsync(CancellationToken cancellationToken = default)
    {
        EvbedexOperationalState state = _store.State;
        // Restart is allowed only from AwaitingOwnerRestart with a saved continuation. Otherwise
        // it returns Hold and saves nothing.
        if (!state.PreSetupRestartGovernorActive ||
            state.PreSetupRestartGovernorPhase != PreSetupRestartGovernorPhase.AwaitingOwnerRestart ||
            string.IsNullOrWhiteSpace(state.PreSetupRestartGovernorContinuationStepId))
        {
            return PreSetupRestartGovernorDecision.Hold(
                state.PreSetupRestartGovernorContinuationStepId,
                "Owner restart authorization was requested without an active AwaitingOwnerRestart Governor receipt.",
                state.PreSetupRestartGovernorEvidence ?? "<none>");
        }

        string continuation = state.PreSetupRestartGovernorContinuationStepId;

        // A user notification is not restart authority. Pending-reboot state may have cleared after the
        // notification was displayed, so re-probe immediately before shutdown; when servicing is already
        // clear, leave the exact mission continuation parked for Owner admission.
        WindowsServicingStateObservation current = WindowsServicingStateProbe.Observe();
        // An inconclusive probe saves a hold and never starts shutdown.
        if (!current.IsConclusive)
        {
            string hold = "Pre-Setup Restart Governor could not conclusively re-observe Windows servicing before restart authorization. " + current.Evidence;
            await _store.RecordPreSetupRestartGovernorHoldAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.Hold(continuation, hold, current.Evidence);
        }

        // If servicing has already cleared, the receipt is marked ready and no restart is issued.
        if (!current.IsPending)
        {
            string hold = "Present-tense Windows servicing is already clear; a physical restart is no longer required. Exact continuation " + continuation + " remains parked for Owner admission. " + current.Evidence;
            await _store.MarkPreSetupRestartGovernorReadyAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.Ready(continuation, laterPhysicalBootObserved: false, hold);
        }

        string scheduled = "Owner authorized the controlled Windows restart while exact continuation " + continuation + " remained parked. " + current.Evidence;
        // The RestartScheduled phase is saved before shutdown is launched, so on a later boot
        // startup reconciliation finds it and probes again.
        await _store.RecordPreSetupRestartGovernorRestartScheduledAsync(scheduled, cancellationToken);

        try
        {
            // Runs shutdown.exe with /r to restart after the fixed delay; /c supplies the
            // displayed message. No window or shell is used.
            var psi = new ProcessStartInfo
            {
                FileName = "shutdown.exe",
                Arguments = $"/r /t {RestartDelaySeconds} /c \"SyriLio pre-Setup restart governor: exact mission continuation preserved.\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using Process process = Process.Start(psi)
                ?? throw new InvalidOperationException("Windows restart command could not be started.");
            // This waits only for shutdown.exe to exit, not for the restart itself. A non-zero
            // exit code is turned into an exception handled below.
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Windows restart command returned exit code {process.ExitCode}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Launch or exit-code failures save a schedule-failure receipt and return
            // AwaitingOwner so the owner can authorize again. Cancellation is not caught and
            // propagates after RestartScheduled was saved.
            string hold = "Controlled restart was not accepted; exact continuation " + continuation + " remains parked. " + ex.GetBaseException().Message;
            await _store.RecordPreSetupRestartGovernorScheduleFailureAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.AwaitingOwner(continuation, hold);
        }

        // Success means the restart was accepted; resume waits for a later boot and the next
        // startup reconciliation.
        return PreSetupRestartGovernorDecision.Waiting(continuation, scheduled);
    }

    /// <summary>
    /// Final Owner-radio admission guard. A persisted ReadyToResume receipt is necessary but cannot be trusted
    /// by itself: servicing state may change between notification and submission. Re-observe immediately
    /// before successor admission.
    /// </summary>
    public async Task<PreSetupRestartGovernorDecision> RevalidateReadyToResumeAsync(CancellationToken cancellationToken = default)
    {
        EvbedexOperationalState state = _store.State;
        // Only a saved ReadyToResume receipt with a continuation qualifies. Otherwise it returns
        // Hold and saves nothing.
        if (!state.PreSetupRestartGovernorActive ||
            state.PreSetupRestartGovernorPhase != PreSetupRestartGovernorPhase.ReadyToResume ||
            string.IsNullOrWhiteSpace(state.PreSetupRestartGovernorContinuationStepId))
            return PreSetupRestartGovernorDecision.Hold(
                state.PreSetupRestartGovernorContinuationStepId,
                "Exact Governor resume was requested without a durable ReadyToResume receipt.",
                state.PreSetupRestartGovernorEvidence ?? "<none>");

        string continuation = state.PreSetupRestartGovernorContinuationStepId;
        // Windows is probed again at the moment of admission because the saved ready receipt may
        // be out of date.
        WindowsServicingStateObservation current = WindowsServicingStateProbe.Observe();
        if (!current.IsConclusive)
        {
            string hold = "Pre-Setup Restart Governor could not conclusively re-observe Windows servicing at Owner resume admission. " + current.Evidence;
            await _store.RecordPreSetupRestartGovernorHoldAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.Hold(continuation, hold, current.Evidence);
        }

        // Servicing that is pending again re-arms the governor, sending the same continuation back
        // to owner approval instead of admitting it.
        if (current.IsPending)
        {
            string hold = "Windows servicing became pending again before exact continuation " + continuation + " was admitted. The same continuation remains parked. " + current.Evidence;
            await _store.RearmPreSetupRestartGovernorAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.AwaitingOwner(continuation, hold);
        }

        string ready = "Owner admission re-check proves Windows servicing clear; exact continuation " + continuation + " remains the only permitted resume target. " + current.Evidence;
        // The ready receipt is saved again with fresh probe evidence.
        await _store.MarkPreSetupRestartGovernorReadyAsync(ready, cancellationToken);
        // The later-boot flag here compares against the observed boot number, not the requested
        // one used by startup reconciliation.
        return PreSetupRestartGovernorDecision.Ready(
            continuation,
            laterPhysicalBootObserved: state.PreSetupRestartGovernorObservedBootNumber is int storedBoot && state.BootCount > storedBoot,
            ready);
    }

    /// <summary>
    /// Maps one servicing probe to four outcomes: inconclusive gives Hold, pending gives
    /// AwaitingOwner, and clear gives Ready with the later-boot flag passed in. Each outcome is
    /// saved before it is returned.
    /// </summary>
    private async Task<PreSetupRestartGovernorDecision> ObserveAfterInterruptionAsync(
        string continuation,
        bool laterPhysicalBootObserved,
        CancellationToken cancellationToken)
    {
        WindowsServicingStateObservation observation = WindowsServicingStateProbe.Observe();
        // A saved hold on the same boot falls through to this probe again at the next startup, so
        // an inconclusive result is not permanent.
        if (!observation.IsConclusive)
        {
            string hold = laterPhysicalBootObserved
                ? "A later physical boot is proven, but Windows servicing truth is inconclusive. Exact continuation " + continuation + " remains parked. " + observation.Evidence
                : "Windows servicing truth is inconclusive. Exact continuation " + continuation + " remains parked. " + observation.Evidence;
            await _store.RecordPreSetupRestartGovernorHoldAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.Hold(continuation, hold, observation.Evidence);
        }

        // Pending servicing re-arms the governor for another owner-authorized restart, even after
        // a later boot.
        if (observation.IsPending)
        {
            string hold = laterPhysicalBootObserved
                ? "A later physical boot is proven, but Windows still reports pending servicing. Exact continuation " + continuation + " remains parked and another Owner-authorized restart is required. " + observation.Evidence
                : "Windows servicing remains pending. Exact continuation " + continuation + " remains parked. " + observation.Evidence;
            await _store.RearmPreSetupRestartGovernorAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.AwaitingOwner(continuation, hold);
        }

        // Clear servicing on the same boot is enough for Ready; no restart is required.
        if (!laterPhysicalBootObserved)
        {
            string hold = "Present-tense Windows servicing is clear without a later boot. Exact continuation " + continuation + " may be Owner-admitted without an unnecessary restart. " + observation.Evidence;
            await _store.MarkPreSetupRestartGovernorReadyAsync(hold, cancellationToken);
            return PreSetupRestartGovernorDecision.Ready(continuation, laterPhysicalBootObserved: false, hold);
        }

        // The fully proven case: a later boot and clear servicing.
        string ready = "Later physical boot proved and present-tense Windows servicing is clear. Exact continuation " + continuation + " may be Owner-admitted. " + observation.Evidence;
        await _store.MarkPreSetupRestartGovernorReadyAsync(ready, cancellationToken);
        return PreSetupRestartGovernorDecision.Ready(continuation, laterPhysicalBootObserved: true, ready);
    }
}

/// <summary>
/// Exact notification/resume truth for a parked post-restart servicing continuation.
/// The two explicit booleans deliberately distinguish the original PR-0200 retry boundary,
/// where a later physical boot is durably required, from a governed pre-Setup continuation
/// that may legitimately park on the same physical boot.
/// </summary>
public sealed record PreSetupRestartContinuationTruthDecision(
    bool Applicable,
    bool CanResume,
    string? ContinuationStepId,
    bool LaterPhysicalBootObserved,
    string Reason)
{
    /// <summary>
    /// Not applicable: no receipt, no continuation, and resume is not allowed.
    /// </summary>
    public static PreSetupRestartContinuationTruthDecision NotApplicable(string reason) =>
        new(false, false, null, false, reason);

    /// <summary>
    /// A hold is applicable but never allows resume and never reports a later boot.
    /// </summary>
    public static PreSetupRestartContinuationTruthDecision Hold(string? continuationStepId, string reason) =>
        new(true, false, continuationStepId, false, reason);

    /// <summary>
    /// Ready is the only factory that sets CanResume; the later-boot flag is taken from the caller.
    /// </summary>
    public static PreSetupRestartContinuationTruthDecision Ready(
        string continuationStepId,
        bool laterPhysicalBootObserved,
        string reason) =>
        new(true, true, continuationStepId, laterPhysicalBootObserved, reason);
}
