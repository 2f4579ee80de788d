/*
 * Decides whether the owner may close the interface, holding custody whenever leaving could break
 * work in progress. Evaluate checks in a fixed order: a running Windows Setup process, then the
 * automation-loop flag, then for a paused mission at least one of three resume policies, then a
 * step still in flight. The first failing check returns a hold that carries its reason and the
 * snapshot's step ids. Automation code reports loop state through ReportActiveAutomationLoop, a
 * process-wide flag read by every Evaluate call.
 */
using System.Diagnostics;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.OwnerTrust;

/// <summary>
/// Conservative release gate. It must assume custody remains needed whenever a
/// process-local action is active or the safe exact-resume boundary is unknown.
/// </summary>
public static class OwnerExitTrustEvaluator
{
    /// <summary>
    /// An int so Volatile reads and writes work across threads; 1 means a pass is active, 0 means
    /// none.
    /// </summary>
    private static int _activeAutomationLoop;

    public static void ReportActiveAutomationLoop(bool active)
        => Volatile.Write(ref _activeAutomationLoop, active ? 1 : 0);

    public static OwnerExitTrustDecision Evaluate(
        EvbedexMissionSnapshot snapshot,
        EvbedexOperationalState operationalState)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(operationalState);

        if (IsWindowsSetupCustodyActive())
        {
            return Hold(
                "Windows Setup currently owns installation custody. SyriLio must remain available until that custody boundary is reconciled.",
                snapshot);
        }

        if (Volatile.Read(ref _activeAutomationLoop) != 0)
        {
            return Hold(
                "EVBEDEX is inside an active Provisioning automation pass. Request Pause and wait for the current atomic action to reach a qualified exact-resume boundary before exiting.",
                snapshot);
        }

        // A paused mission may only be left once some resume authority is proven.
        if (snapshot.Status == EvbedexMissionStatus.Paused)
        {
            // The three policies are tried in turn, and any one that can resume lets the paused
            // mission fall through. windowsSetupCustodyActive is passed false because an active
            // Setup already returned a hold above.
            ProvisioningExactResumeDecision exactResume =
                ProvisioningExactResumePolicy.Evaluate(
                    snapshot,
                    operationalState,
                    windowsSetupCustodyActive: false,
                    requireDurableResumeMarker: true);

            if (!exactResume.CanResume)
            {
                Engines.Provisioning.WindowsServicingStateObservation servicingState =
                    Engines.Provisioning.WindowsServicingStateProbe.Observe();

                CurrentWindowsIdentityEvidence currentIdentity =
                    CurrentWindowsIdentityProbe.Observe();

                // Builds 22000 and above count as Windows 11 already being present.
                ProvisioningServicingInterruptionResumeDecision servicingResume =
                    ProvisioningServicingInterruptionResumePolicy.Evaluate(
                        snapshot,
                        operationalState,
                        servicingState,
                        windowsSetupCustodyActive: false,
                        windows11AlreadyPresent: currentIdentity.BuildNumber >= 22000,
                        requireDurableResumeMarker: true);

                if (!servicingResume.CanResume)
                {
                    Engines.Provisioning.PreSetupRestartContinuationTruthDecision preSetupContinuation =
                        Engines.Provisioning.PreSetupRestartGovernor
                            .EvaluateContinuationTruth(
                                snapshot,
                                operationalState,
                                windowsSetupCustodyActive: false,
                                requireDurableResumeMarker: true);

                    if (!preSetupContinuation.CanResume)
                    {
                        // The reason lists all three policy reasons so the owner sees why each
                        // resume path failed.
                        return Hold(
                            $"The mission is paused, but process-loss resume authority is not fully proven. " +
                            $"ExactResume={exactResume.Reason} " +
                            $"ServicingRecovery={servicingResume.Reason} " +
                            $"RestartContinuation={preSetupContinuation.Reason}",
                            snapshot);
                    }
                }
            }
        }

        // A paused mission that passed the resume checks is neither Running nor PauseRequested, so
        // it reaches the leave decision; a Running mission without a current step id may also
        // leave.
        bool executeOrVerifyInFlight =
            !string.IsNullOrWhiteSpace(snapshot.CurrentStepId) &&
            snapshot.Status is EvbedexMissionStatus.Running or EvbedexMissionStatus.PauseRequested;

        if (executeOrVerifyInFlight)
        {
            return Hold(
                snapshot.CurrentStepId + " currently owns an atomic mission operation. EVBEDEX must reach a safe accepted boundary before process custody may be released.",
                snapshot);
        }

        // A blank mission id means nothing needs protecting; otherwise the message states that the
        // mission is durable.
        string reason = string.IsNullOrWhiteSpace(snapshot.MissionId)
            ? "No active mission requires process residency."
            : "The mission is durable and no atomic action currently requires SyriLio process custody.";

        return new OwnerExitTrustDecision(
            canLeave: true,
            reason: reason,
            currentStepId: snapshot.CurrentStepId,
            nextStepId: snapshot.NextStepId);
    }

    public static bool IsWindowsSetupCustodyActive()
    {
        // Windows Setup is an external installation custodian. SyriLio must
        // remain resident while that higher-privilege process owns servicing.
        string[] processNames =
        [
            "setup",
            "setuphost",
            "setupprep",
            "windows10upgraderapp"
        ];

        // Returns on the first name with any matching process; GetProcessesByName takes names
        // without the .exe extension.
        foreach (string processName in processNames)
        {
            try
            {
                Process[] matches = Process.GetProcessesByName(processName);
                try
                {
                    if (matches.Length > 0)
                        return true;
                }
                finally
                {
                    // Disposes every returned Process object, including when a match ends the
                    // search.
                    foreach (Process process in matches)
                        process.Dispose();
                }
            }
            catch
            {
                // If custody cannot be observed, preserving the UI is safer.
                return true;
            }
        }

        return false;
    }

    private static OwnerExitTrustDecision Hold(string reason, EvbedexMissionSnapshot snapshot)
        => new(
            canLeave: false,
            reason: reason,
            currentStepId: snapshot.CurrentStepId,
            nextStepId: snapshot.NextStepId);
}
