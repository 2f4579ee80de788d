/*
 * Runs the post-provision stage of the provisioning mission once Windows 11 is back. It checks
 * that Windows 11 provisioning was verified, then works through the catalog steps in a fixed
 * order: network reset, reboot evidence, network restoration and finalization. A step runs only
 * when the mission engine's cursor points at it, and every step goes through
 * ExecutePostProvisionMissionStepAsync, which checks that cursor first. State is shared through
 * App.OperationalStateStore (boot numbers, checkpoints, verification flags) and
 * App.MissionEngine.Snapshot, and both are re-read after each step because steps change them. Any
 * exception stops the sequence and shows an attention screen that names the step found in the
 * snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.PostProvision;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each step block is guarded by PostProvisionStepIsPending, so a relaunch skips steps that are
    /// already terminal. Control falls through to the next block in the same call unless a block
    /// returns to wait for a restart or for attention.
    /// </summary>
    private async Task RunPostProvisionNetworkRecoveryAsync()
    {
        // One engine over the shared state store serves both the reset step and the restoration
        // step below.
        PostProvisionNetworkRecoveryEngine postProvisionEngine = new PostProvisionNetworkRecoveryEngine(App.OperationalStateStore);
        // This call sits before the try block, so an exception from it goes to the caller and not
        // to the attention handler below.
        await Platform.Engines.NetworkDiagnostics.NetworkDiagnosticsEngine.CaptureAsync(
            "WIN11-RESUME",
            App.OperationalStateStore.State.PreProvisionWlanIntent);

        try
        {
            EvbedexOperationalState verifiedState = App.OperationalStateStore.State;
            // The throw lands in the catch below, which shows the attention screen instead of
            // admitting any post-provision step.
            if (!verifiedState.Windows11ProvisioningVerified)
            {
                throw new InvalidOperationException(
                    "Post-provision admission requires independently verified live Windows 11 machine truth.");
            }

            // The mission counts as already finished only when the checkpoint, the mission status,
            // and both the last completed and last terminal step ids all point at finalization
            // with an accepted status. This is the relaunch-after-completion case, where the UI
            // only needs to show completion.
            bool postProvisionMissionComplete = verifiedState.ProvisioningCheckpoint == ProvisioningCheckpoint.PostProvisionFinalizationComplete &&
                                                App.MissionEngine.Snapshot.Status == EvbedexMissionStatus.Completed &&
                                                string.Equals(App.MissionEngine.Snapshot.LastCompletedStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
                                                string.Equals(App.MissionEngine.Snapshot.LastTerminalStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
                                                App.MissionEngine.Snapshot.LastTerminalStepStatus is EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied;

            // If the active mission id differs, every pending check below returns false because
            // the status is Completed. Control then reaches FinalizeProvisioningMissionAsync,
            // which skips re-running the finalization step and goes straight to completion.
            if (postProvisionMissionComplete &&
                string.Equals(verifiedState.ActiveMissionId, App.MissionEngine.Snapshot.MissionId, StringComparison.OrdinalIgnoreCase))
            {
                await App.OperationalStateStore.MarkMissionCompleteAsync();
                ShowProvisioningMissionComplete();
                return;
            }

            if (PostProvisionStepIsPending(PostProvisionMissionCatalog.NetworkReset))
            {
                await ExecutePostProvisionMissionStepAsync(PostProvisionMissionCatalog.NetworkReset,
                    _ => postProvisionEngine.ExecuteNetworkResetCheckpointAsync(), CancellationToken.None);

                // State is read again because the reset step commits the boot number on which the
                // reset was issued.
                EvbedexOperationalState committedState = App.OperationalStateStore.State;
                // A reset issued on the current boot means the restart has not happened yet. For
                // example, reset on boot 7 with BootCount 7 shows the restart screen and returns,
                // while boot 8 moves on to reboot evidence. With no issued boot number, control
                // falls through within this call.
                if (committedState.PostProvisionNetworkResetIssuedBootNumber is int resetBoot &&
                    committedState.BootCount <= resetBoot)
                {
                    SetD2Status(
                        "Finishing Windows 11 Setup",
                        "Network reset committed • restart scheduled",
                        $"{PostProvisionMissionCatalog.NetworkReset.StepId} terminalized under Mission Engine authority. Exact successor {PostProvisionMissionCatalog.RebootEvidence.StepId} is durably parked until a later physical boot.",
                        "Restarting • Exact PR-9110 successor secured");
                    SetProvisioningWaitState(
                        45,
                        "WINDOWS WILL RESTART ONCE",
                        "The network reset is committed. Windows will restart automatically, and SyriLio will continue after you sign back in.",
                        "✓ Windows network reset committed",
                        "• Automatic restart scheduled",
                        "Keep the computer powered on. No additional SyriLio click is required.");
                    // The button only shows progress here; the restart itself comes from the
                    // committed reset.
                    ContinueStageButton.Content = "RESTARTING…";
                    return;
                }
            }

            if (PostProvisionStepIsPending(PostProvisionMissionCatalog.RebootEvidence))
            {
                EvbedexOperationalState committedState = App.OperationalStateStore.State;
                // This covers a relaunch without a physical restart. The step is not executed, so
                // it stays pending instead of recording a failure, and a later boot can still
                // complete it.
                if (committedState.PostProvisionNetworkResetIssuedBootNumber is int issuedBootNumber &&
                    committedState.BootCount <= issuedBootNumber)
                {
                    SetD2Status(
                        "Post-Provision Assurance",
                        "Waiting for physical restart",
                        $"{PostProvisionMissionCatalog.RebootEvidence.StepId} remains the exact durable successor but cannot run on boot {committedState.BootCount}; reset was committed on boot {issuedBootNumber}.",
                        "Protected • Later boot evidence required");
                    ContinueStageButton.Content = "REBOOT REQUIRED";
                    return;
                }

                // An issued boot number is the only sign used here that a full network reset was
                // authorized; it picks the wording of the wait screen.
                bool resetWasAuthorized = committedState.PostProvisionNetworkResetIssuedBootNumber.HasValue;
                SetProvisioningWaitState(
                    60,
                    resetWasAuthorized ? "VERIFYING NETWORK RESTART" : "NETWORK RESTART NOT NEEDED",
                    resetWasAuthorized
                        ? "Windows 11 is back. EVBEDEX is verifying that the network-reset restart actually occurred before restoring your previous connection."
                        : "PR-9100 did not authorize a full network reset, so SyriLio is continuing without an additional network-reset restart.",
                    resetWasAuthorized
                        ? "• Verifying the later physical restart"
                        : "✓ Additional network restart not required",
                    "○ Restore and verify your previous connection",
                    resetWasAuthorized
                        ? "No action is required. SyriLio is validating the restart from durable boot evidence."
                        : "No action is required. SyriLio left the current network state untouched because a full network reset was not authorized.");

                // The operation reads state again at execution time and has three outcomes. No
                // issued boot gives AlreadySatisfied. A current boot at or below the reset boot
                // gives Failed. A later boot gives Completed; for example, reset boot 7 with
                // current boot 8 completes.
                await ExecutePostProvisionMissionStepAsync(PostProvisionMissionCatalog.RebootEvidence, _ =>
                {
                    EvbedexOperationalState state = App.OperationalStateStore.State;
                    if (!state.PostProvisionNetworkResetIssuedBootNumber.HasValue)
                    {
                        return Task.FromResult(EvbedexMissionStepResult.AlreadySatisfied(
                            "PR-9100 proved a full network reset was Not Required; no reset-specific reboot evidence is required."));
                    }

                    if (state.BootCount <= state.PostProvisionNetworkResetIssuedBootNumber.Value)
                    {
                        return Task.FromResult(EvbedexMissionStepResult.Failed(
                            $"PR-9110 requires a later physical boot. ResetBoot={state.PostProvisionNetworkResetIssuedBootNumber}; CurrentBoot={state.BootCount}."));
                    }

                    return Task.FromResult(EvbedexMissionStepResult.Completed(
                        $"Physical reboot after network reset verified. ResetBoot={state.PostProvisionNetworkResetIssuedBootNumber}; CurrentBoot={state.BootCount}."));
                }, CancellationToken.None);
            }

            if (PostProvisionStepIsPending(PostProvisionMissionCatalog.NetworkRestored))
            {
                // The issued-boot check only changes the message text; the restoration step itself
                // is the same in both cases.
                EvbedexOperationalState state = App.OperationalStateStore.State;
                bool hadAuthorizedReset = state.PostProvisionNetworkResetIssuedBootNumber.HasValue;
                SetProvisioningWaitState(
                    76,
                    "RESTORING YOUR PREVIOUS CONNECTION",
                    hadAuthorizedReset
                        ? "The required network-reset restart is verified. EVBEDEX is now restoring the network intent saved before provisioning and will leave already-correct Windows state alone."
                        : "No network reset was required. EVBEDEX is now verifying the network intent saved before provisioning and will leave already-correct Windows state alone.",
                    "• Restoring and verifying your previous connection",
                    "○ Finalize provisioning",
                    "SyriLio uses the existing Windows network profile. It does not read, copy, or reconstruct your Wi-Fi password.");

                await ExecutePostProvisionMissionStepAsync(PostProvisionMissionCatalog.NetworkRestored,
                    _ => postProvisionEngine.ExecuteNetworkRestorationAsync(), CancellationToken.None);

                // The step can end without throwing but still with a status that is not accepted.
                // So success needs both the last completed and last terminal ids to equal
                // NetworkRestored, with a Completed or AlreadySatisfied status.
                EvbedexMissionSnapshot finalSnapshot = App.MissionEngine.Snapshot;
                bool previousNetworkVerified = string.Equals(finalSnapshot.LastCompletedStepId,
                        PostProvisionMissionCatalog.NetworkRestored.StepId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(finalSnapshot.LastTerminalStepId,
                        PostProvisionMissionCatalog.NetworkRestored.StepId, StringComparison.OrdinalIgnoreCase) &&
                    finalSnapshot.LastTerminalStepStatus is EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied;

                if (!previousNetworkVerified)
                {
                    // The store's attention message is preferred; the fixed text is used only when
                    // it is null.
                    string networkAttention = App.OperationalStateStore.State.PostProvisionNetworkAttention ??
                        "SyriLio could not verify your previous network connection. The mission stopped safely before finalization.";
                    SetProvisioningWaitState(
                        82,
                        "NETWORK RESTORATION NEEDS ATTENTION",
                        "Windows 11 is installed, but SyriLio could not verify your previous network connection. No later provisioning step was admitted.",
                        "! Previous network connection not verified",
                        "• Mission stopped safely before finalization",
                        "Your Windows 11 installation remains intact. SyriLio will not claim Mission Complete while the required network truth remains unverified.");
                    SetD2Status(
                        "Post-Provision Assurance",
                        "Network restoration needs attention",
                        PostProvisionMissionCatalog.NetworkRestored.StepId + " did not earn an accepted terminal disposition. " + networkAttention,
                        "Attention • Finalization blocked by canonical network truth");
                    // Returning here leaves finalization unexecuted, so a later run re-enters at
                    // the same cursor.
                    ContinueStageButton.Content = "POST-PROVISION CHECK";
                    return;
                }
            }

            // Reached once every earlier block was either not pending or finished with an accepted
            // result.
            SetProvisioningWaitState(
                94,
                "FINALIZING PROVISIONING",
                "Windows 11 and your restored network state are verified. EVBEDEX is sealing the provisioning mission now.",
                "✓ Previous network connection verified",
                "• Sealing the final provisioning boundary",
                "Mission Complete is next. No additional provisioning work will be admitted.");
            await FinalizeProvisioningMissionAsync();
        }
        catch (Exception exception)
        {
            // The step named on screen comes from the first non-null id among current, next and
            // last terminal, and falls back to NetworkReset when all three are null.
            EvbedexMissionSnapshot failingSnapshot = App.MissionEngine.Snapshot;
            string failingStepId = failingSnapshot.CurrentStepId ?? failingSnapshot.NextStepId ??
                failingSnapshot.LastTerminalStepId ?? PostProvisionMissionCatalog.NetworkReset.StepId;
            EvbedexMissionStepIdentity failingStep;
            try
            {
                // ResolveStep is wrapped because an id outside the post-provision catalog would
                // otherwise throw inside the handler; NetworkReset is the fallback so the screen
                // still names a step.
                failingStep = PostProvisionMissionCatalog.ResolveStep(failingStepId);
            }
            catch
            {
                failingStep = PostProvisionMissionCatalog.NetworkReset;
            }

            SetProvisioningWaitState(
                82,
                "POST-PROVISION ATTENTION",
                "SyriLio stopped the post-provision mission safely because the next required truth was not verified. No unverified successor was admitted.",
                "! " + failingStep.StepId + " requires attention",
                "• Later provisioning work remains blocked",
                "Your Windows 11 installation remains intact. Review the attention message in the Engineering panel before continuing.");
            SetD2Status(
                "Post-Provision Assurance",
                "Post-provision mission stopped safely",
                failingStep.StepId + " preserved durable Mission authority and did not admit an unverified successor. " + exception.Message,
                "Attention • Canonical post-provision mission halted");
            ContinueStageButton.Content = "POST-PROVISION CHECK";
        }
    }

    /// <summary>
    /// Pending means the snapshot's current or next step id matches, ignoring case. A Completed
    /// mission has nothing pending whatever its cursor holds.
    /// </summary>
    private bool PostProvisionStepIsPending(EvbedexMissionStepIdentity step)
    {
        EvbedexMissionSnapshot snapshot = App.MissionEngine.Snapshot;
        if (snapshot.Status == EvbedexMissionStatus.Completed) return false;
        return string.Equals(snapshot.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(snapshot.NextStepId, step.StepId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the cursor before handing the step to the mission engine. Every post-provision step
    /// goes through here so each run follows the same rules for resume and mismatch.
    /// </summary>
    private async Task ExecutePostProvisionMissionStepAsync(EvbedexMissionStepIdentity step,
        Func<CancellationToken, Task<EvbedexMissionStepResult>> operation, CancellationToken cancellationToken)
    {
        EvbedexMissionSnapshot snapshot = App.MissionEngine.Snapshot;
        // Paused with no current step and this step as next means the successor was parked across
        // a process or boot change. It is resumed first, then the snapshot is refreshed so the
        // checks below see the new cursor.
        if (snapshot.Status == EvbedexMissionStatus.Paused &&
            string.IsNullOrWhiteSpace(snapshot.CurrentStepId) &&
            string.Equals(snapshot.NextStepId, step.StepId, StringComparison.OrdinalIgnoreCase))
        {
            await App.MissionEngine.ResumeSystemExactSuccessorAsync(step,
                "Live Windows 11 machine truth is verified and the post-provision coordinator is reacquiring the exact durable successor after process/boot transition.",
                cancellationToken);
            snapshot = App.MissionEngine.Snapshot;
        }

        // Paused while this step is still current means the step was in progress when its process
        // ended. It throws instead of running the step a second time.
        if (snapshot.Status == EvbedexMissionStatus.Paused &&
            string.Equals(snapshot.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{step.StepId} lost process custody while still Current. Automatic same-owner replay is not admitted; present-tense recovery evidence is required.");
        }

        // The step must be current or next at this point; anything else throws with the cursor
        // values so the mismatch can be diagnosed.
        if (!string.Equals(snapshot.CurrentStepId, step.StepId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(snapshot.NextStepId, step.StepId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Post-provision cursor mismatch for {step.StepId}. " +
                $"Current={snapshot.CurrentStepId ?? "<none>"}; " +
                $"Next={snapshot.NextStepId ?? "<none>"}; " +
                $"LastCompleted={snapshot.LastCompletedStepId ?? "<none>"}.");
        }

        await App.MissionEngine.ExecuteStepAsync(step, operation, cancellationToken);
    }

    /// <summary>
    /// Checks the verification flags and checkpoint, runs the finalization step if it has not
    /// already succeeded, records the final checkpoint, then completes the mission in both the
    /// engine and the store.
    /// </summary>
    private async Task FinalizeProvisioningMissionAsync()
    {
        EvbedexOperationalState state = App.OperationalStateStore.State;
        // Checkpoints are compared as ordered enum values, so any checkpoint at or beyond
        // NetworkRestored passes.
        if (!state.Windows11ProvisioningVerified ||
            !state.PostProvisionNetworkResetVerified ||
            state.ProvisioningCheckpoint < ProvisioningCheckpoint.NetworkRestored)
        {
            throw new InvalidOperationException(
                "Provisioning Manager 1.0 finalization requires verified Windows 11 machine truth and PR-9120 network restoration.");
        }

        // Uses the same acceptance test as the completion check at the start of
        // RunPostProvisionNetworkRecoveryAsync, so both agree on when finalization has succeeded.
        bool TerminalActionSucceeded(EvbedexMissionSnapshot snapshot) =>
            string.Equals(snapshot.LastCompletedStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(snapshot.LastTerminalStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
            snapshot.LastTerminalStepStatus is EvbedexStepStatus.Completed or EvbedexStepStatus.AlreadySatisfied;

        EvbedexMissionSnapshot beforeSnapshot = App.MissionEngine.Snapshot;
        // If a previous run finished the finalization step but stopped before completing the
        // mission, the step is not run again and the method goes on to completion.
        if (!TerminalActionSucceeded(beforeSnapshot))
        {
            if (!PostProvisionStepIsPending(PostProvisionMissionCatalog.MvpFinalization))
            {
                throw new InvalidOperationException(
                    $"PR-9130 finalization is not the exact Mission Engine cursor. " +
                    $"Current={beforeSnapshot.CurrentStepId ?? "<none>"}; " +
                    $"Next={beforeSnapshot.NextStepId ?? "<none>"}; " +
                    $"LastCompleted={beforeSnapshot.LastCompletedStepId ?? "<none>"}.");
            }

            // The operation does no work of its own; it returns Completed, so the engine's
            // terminal record is what seals the step.
            await ExecutePostProvisionMissionStepAsync(PostProvisionMissionCatalog.MvpFinalization, _ =>
                Task.FromResult(EvbedexMissionStepResult.Completed(
                    "PR-9120 is verified. Provisioning Manager 1.0 sealed the numbered MVP runway without admitting reserved PR-92xx or later servicing families.")), CancellationToken.None);
        }

        EvbedexMissionSnapshot finalSnapshot = App.MissionEngine.Snapshot;
        // Checked again after execution because ExecuteStepAsync may return without the step
        // earning an accepted terminal status.
        if (!TerminalActionSucceeded(finalSnapshot))
        {
            throw new InvalidOperationException("PR-9130 did not earn an accepted terminal disposition; mission completion is blocked.");
        }

        // The checkpoint is recorded only when it is still below finalization, so a rerun does not
        // record it twice.
        if (App.OperationalStateStore.State.ProvisioningCheckpoint < ProvisioningCheckpoint.PostProvisionFinalizationComplete)
        {
            await App.OperationalStateStore.RecordCheckpointAsync(ProvisioningCheckpoint.PostProvisionFinalizationComplete);
        }
        // The engine is completed before the store is marked complete, and the completion screen
        // is shown last.
        await App.MissionEngine.CompleteMissionAsync(PostProvisionMissionCatalog.MvpFinalization.StepId,
            "Provisioning Manager 1.0 mission complete. Windows 11 machine truth and restored Owner network intent are verified; PR-9130 is the accepted terminal numbered action and no MVP successor exists.",
            CancellationToken.None);
        await App.OperationalStateStore.MarkMissionCompleteAsync();
        ShowProvisioningMissionComplete();
    }

    private void ShowProvisioningMissionComplete()
    {
        EvbedexOperationalState state = App.OperationalStateStore.State;
        string productName = state.VerifiedWindowsProductName ?? "Windows 11";
        // A stored product name that says Windows 10 on build 22000 or above is relabelled for
        // display only. For example, "Windows 10 Pro" with build 22631 is shown as "Windows 11
        // Pro".
        if (state.VerifiedWindowsBuildNumber is >= 22000 &&
            productName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            productName = productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        }

        string? displayVersion = null;
        // The registry read is best effort: any exception is swallowed, displayVersion stays null,
        // and the version part is left out of the summary.
        try
        {
            using Microsoft.Win32.RegistryKey? currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            displayVersion = currentVersion?.GetValue("DisplayVersion")?.ToString();
        }
        catch
        {
        }

        // Parts are joined with bullets, for example product name, then " • Version " plus the
        // registry value when it is not blank, then " • Build " plus the number when one was
        // verified.
        string detailLine = productName;
        if (!string.IsNullOrWhiteSpace(displayVersion)) detailLine += " • Version " + displayVersion;
        if (state.VerifiedWindowsBuildNumber.HasValue)
            detailLine += $" • Build {state.VerifiedWindowsBuildNumber.Value}";

        CompleteStage.SetMachineSummary(Environment.MachineName, detailLine);
        // The stage switch comes after the machine summary is set, so the Complete stage opens
        // with its summary already filled in.
        ShowProvisioningStage(ProvisioningStage.Complete);
        SetD2Status(
            "Mission Complete",
            "Windows 11 provisioning complete",
            "Windows 11 • Restart Verified • Network Restored",
            "Responsive • Windows 11 verified • Network verified • Mission sealed");
    }
}
