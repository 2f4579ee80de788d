/*
 * Decides at startup whether an unfinished Provisioning mission should resume, and on which route,
 * reading the operational state store and, outside the restart case, calling the route reconciler.
 * ReconcileStartupAsync returns None when there is no active mission or the checkpoint is
 * MissionComplete. A pending pre-provision restart returns early on PathAStandard with a reason
 * built from boot numbers, without calling the reconciler. Otherwise it runs reconciliation, reads
 * the store state again, and reports a resume on the selected route only once provisioning has
 * started.
 */
namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>
/// Read-only coordinator that reconciles an unfinished mission's selected route before
/// any Step UI may decide that Create-ISO should be the next starting point.
/// </summary>
public sealed class ProvisioningMissionResumeCoordinator
{
    private readonly EvbedexOperationalStateStore _store;
    private readonly ProvisioningRouteReconciler _routeReconciler;

    public ProvisioningMissionResumeCoordinator(
        EvbedexOperationalStateStore store,
        ProvisioningRouteReconciler routeReconciler)
    {
        _store = store;
        _routeReconciler = routeReconciler;
    }

    /// <returns>
    /// Always has a value for an existing mission. CanResume is false until Provision
    /// has actually begun, so an unfinished but not-yet-started mission keeps its
    /// normal admission choices instead of being routed to Create-ISO by default.
    /// </returns>
    public async Task<ProvisioningResumeDecision> ReconcileStartupAsync(
        CancellationToken cancellationToken = default)
    {
        // The state snapshot is read again after reconciliation, so the checks below see whatever
        // the reconciler left in the store.
        var state = _store.State;
        if (string.IsNullOrWhiteSpace(state.ActiveMissionId) ||
            state.ProvisioningCheckpoint == ProvisioningCheckpoint.MissionComplete)
        {
            return ProvisioningResumeDecision.None(
                "No unfinished provisioning mission requires resume.");
        }

        if (state.PreProvisionRestartRequired)
        {
            // This is true only when a requested boot number is stored. The observed-boot fallback
            // below does not set it.
            var requestedBootKnown = state.PreProvisionRestartRequestedBootNumber is not null;
            // The requested boot number is used when present, otherwise the observed boot number.
            var effectiveRequestedBoot = state.PreProvisionRestartRequestedBootNumber is not null
                ? state.PreProvisionRestartRequestedBootNumber
                : state.PreProvisionRestartObservedBootNumber;
            // Completion requires the current boot count to be strictly greater. With a requested
            // boot of 7, a BootCount of 7 gives false and 8 gives true; a null boot gives false.
            var restartCompleted = effectiveRequestedBoot is int requestedBoot &&
                                   state.BootCount > requestedBoot;
            // A null owner becomes an empty string, which matches neither qualified ID, so it
            // leads to the hold below.
            var owner = state.PreProvisionRestartOwnerActionId ?? string.Empty;
            // Only "PR-0200" and "PR-0210" qualify, compared ignoring case.
            var ownerQualified =
                string.Equals(owner, "PR-0200", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(owner, "PR-0210", StringComparison.OrdinalIgnoreCase);
            // An unqualified owner still returns a resume-flagged decision on PathAStandard,
            // carrying the boot flags, with a reason explaining the hold.
            if (!ownerQualified)
            {
                return new ProvisioningResumeDecision(
                    true,
                    ProvisioningRoute.PathAStandard,
                    state.ProvisioningCheckpoint,
                    "Pre-provision restart evidence exists, but durable handoff owner is '" +
                    (state.PreProvisionRestartOwnerActionId ?? "<none>") +
                    "'. Owner authority remains held until the restart handoff is reconciled.",
                    state.ManagedIsoPath,
                    state.PathAStatus,
                    state.PathBStatus,
                    false,
                    true,
                    restartCompleted,
                    requestedBootKnown);
            }

            // The reasons are tried in order. An unknown requested boot wins even when the
            // observed boot shows completion: with requested null, observed 5 and BootCount 6,
            // restartCompleted is true but the "PR-0200" handoff text is used.
            var reason = !requestedBootKnown
                ? "PR-0200 is the exact Owner-authorized restart handoff. " +
                  "Windows requires a restart before SyriLio can continue; save current work, then select >."
                : restartCompleted && effectiveRequestedBoot is int completedBoot
                    ? $"PR-0210 is ready because PR-0200 requested physical boot {completedBoot} and current boot is {state.BootCount}. " +
                      "Fresh servicing-state verification is required before Tune-Up may begin."
                    : state.PreProvisionRestartRequestedBootNumber is int waitingBoot
                        ? $"PR-0200 requested the controlled restart on physical boot {waitingBoot}; current boot remains {state.BootCount}. " +
                          "PR-0210 remains blocked until later physical-boot evidence exists."
                        : "A pre-provision restart obligation exists, but the exact restart handoff state is incomplete. EVBEDEX remains on hold.";
            // This has the same shape as the unqualified-owner result; only the reason differs.
            return new ProvisioningResumeDecision(
                true,
                ProvisioningRoute.PathAStandard,
                state.ProvisioningCheckpoint,
                reason,
                state.ManagedIsoPath,
                state.PathAStatus,
                state.PathBStatus,
                false,
                true,
                restartCompleted,
                requestedBootKnown);
        }

        // The cancellation token is passed through to reconciliation.
        var selection = await _routeReconciler.ReconcileAndSelectAsync(cancellationToken);
        state = _store.State;

        var providerTouched =
            state.PathAStatus != ProvisioningRouteStatus.NotAttempted ||
            state.PathBStatus != ProvisioningRouteStatus.NotAttempted;
        // Provisioning counts as started if any of the three conditions holds. The integer cast
        // means any checkpoint declared at or after MediaAcquired counts as started.
        var provisioningStarted =
            state.ResumeRequired ||
            providerTouched ||
            (int)state.ProvisioningCheckpoint >= (int)ProvisioningCheckpoint.MediaAcquired;

        // An existing but unstarted mission returns None, so it keeps its normal admission
        // choices.
        if (!provisioningStarted)
        {
            return ProvisioningResumeDecision.None(
                $"Mission {state.ActiveMissionId} exists at checkpoint {state.ProvisioningCheckpoint}, " +
                "but Provision-stage execution has not begun.");
        }

        // A stored ResumeReason is put before the route selection reason, separated by a space.
        var reconciliationReason = string.IsNullOrWhiteSpace(state.ResumeReason)
            ? selection.Reason
            : $"{state.ResumeReason} {selection.Reason}";
        // Deployment counts as started on a verified result, a checkpoint at or beyond
        // WindowsSetupLaunched, or either route Succeeded.
        var windowsDeploymentAlreadyStarted =
            state.Windows11ProvisioningVerified ||
            (int)state.ProvisioningCheckpoint >= (int)ProvisioningCheckpoint.WindowsSetupLaunched ||
            state.PathAStatus == ProvisioningRouteStatus.Succeeded ||
            state.PathBStatus == ProvisioningRouteStatus.Succeeded;

        // Unlike the restart branch, the final three boolean arguments are all false here.
        return new ProvisioningResumeDecision(
            true,
            selection.Route,
            state.ProvisioningCheckpoint,
            reconciliationReason,
            state.ManagedIsoPath,
            state.PathAStatus,
            state.PathBStatus,
            windowsDeploymentAlreadyStarted,
            false,
            false,
            false);
    }
}
