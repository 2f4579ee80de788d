/*
 * Decides which provisioning route runs next by reading the persisted operational state and the
 * live Windows identity, and records each outcome back to the store before returning.
 * ReconcileAndSelectAsync works through its cases in order. It stops early when no unfinished
 * mission exists. It accepts a Windows 11 build once any product work was applied. It settles a
 * launched route whose launch boot has since been passed. Last, it picks Path A or Path B from
 * Path A's status. Each reconciled case stores a detail string, writes a text report and publishes
 * an event; reporting and log reading swallow their own exceptions.
 */
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;
using System.IO;
using System.Text;

namespace SyriLio.Platform.Evbedex.Continuity;

/// <summary>
/// Determines whether a Path A reboot transitioned to a readable Windows 11
/// release, whether an unreached Path B launch still needs recovery, and which
/// provisioning route must run next. Durable records are never erased.
/// </summary>
public sealed class ProvisioningRouteReconciler
{
    /// <summary>
    /// Every decision reads _store.State; the snapshot is re-read after store writes so later steps
    /// see what was recorded.
    /// </summary>
    private readonly EvbedexOperationalStateStore _store;
    private readonly EngineeringEventBus _eventBus;

    /// <summary>
    /// A null event bus falls back to the shared EngineeringEventBus.Instance.
    /// </summary>
    public ProvisioningRouteReconciler(EvbedexOperationalStateStore store, EngineeringEventBus? eventBus = null)
    { _store = store; _eventBus = eventBus ?? EngineeringEventBus.Instance; }

    /// <summary>
    /// The returned flag is true only on the Windows 11 verification branches; route-selection
    /// results return false.
    /// </summary>
    public async Task<ProvisioningRouteDecision> ReconcileAndSelectAsync(CancellationToken cancellationToken = default)
    {
        EvbedexOperationalState state = _store.State;
        // A missing or blank mission id, or a completed mission, returns the Path A default
        // without touching the store, reports or events.
        if (string.IsNullOrWhiteSpace(state.ActiveMissionId) ||
            state.ProvisioningCheckpoint == ProvisioningCheckpoint.MissionComplete)
        {
            return new ProvisioningRouteDecision(
                ProvisioningRoute.PathAStandard,
                "No active unfinished provisioning mission exists; Path A is the default route.",
                false);
        }

        // The OS identity is probed once and reused by every branch and report in this call.
        CurrentWindowsIdentityEvidence os = CurrentWindowsIdentityProbe.Observe();
        // Product work counts as applied once the checkpoint is at or past WindowsSetupCommitted
        // in enum order, or either route has left NotAttempted. For example, an early checkpoint
        // with Path A Launched still counts.
        bool productWasApplied = state.ProvisioningCheckpoint >= ProvisioningCheckpoint.WindowsSetupCommitted
            || state.PathAStatus != ProvisioningRouteStatus.NotAttempted
            || state.PathBStatus != ProvisioningRouteStatus.NotAttempted;
        // Builds of 22000 and above are treated as Windows 11, for example 22631 with Path A
        // Launched. Without applied product work, such a build falls through to normal selection
        // instead.
        if (os.BuildNumber >= 22000 && productWasApplied)
        {
            // Credits the active route, else whichever route is still launched; this may be null
            // when neither applies.
            ProvisioningRoute? successfulRoute = state.ActiveRoute ?? GetPendingRoute(state);
            await _store.RecordWindows11ProvisioningVerifiedAsync(os.ProductName, os.BuildNumber, successfulRoute, cancellationToken);
            // Re-read so the returned route reflects the store after verification was recorded.
            state = _store.State;
            string detail = $"Windows 11 build {os.BuildNumber} is live on the same durable provisioning mission. Pre-provision and Windows Setup replay are prohibited; only unfinished post-provision work may be admitted.";
            await _store.RecordRouteReconciledAsync(detail, cancellationToken);
            WriteStateReport("WINDOWS11_DURABLE_TRUTH", detail, os);
            Publish("Provisioned Machine Reconciled", detail, "PROVISION:MACHINE:WINDOWS11:VERIFIED", EngineeringOutcome.Verified);
            return new ProvisioningRouteDecision(state.ActiveRoute ?? ProvisioningRoute.PathAStandard, detail, true);
        }

        ProvisioningRoute? pendingRoute = GetPendingRoute(state);
        // A launched route is settled only after a later boot; on the launch boot itself,
        // selection below keeps it running.
        if (pendingRoute is not null && WasRebootObservedAfterLaunch(state, pendingRoute.Value))
        {
            if (os.BuildNumber >= 22000)
            {
                await _store.RecordRouteSucceededAsync(pendingRoute.Value, cancellationToken);
                string successDetail = $"{pendingRoute.Value} succeeded. Windows {os.ProductName}, build {os.BuildNumber}, was verified after reboot.";
                await _store.RecordRouteReconciledAsync(successDetail, cancellationToken);
                WriteStateReport("ROUTE_SUCCESS", successDetail, os);
                Publish("Provisioning Route Succeeded", successDetail, "PROVISION:ROUTE:SUCCESS", EngineeringOutcome.Verified);
                return new ProvisioningRouteDecision(pendingRoute.Value, successDetail, true);
            }
            // Reaching here means a reboot passed the launch boot yet the build is still below
            // 22000, so the launch is recorded as failed. Panther evidence may be empty.
            string setupEvidence = ReadWindowsSetupFailureEvidence();
            string failureReason = BuildFailureReason(pendingRoute.Value, os, setupEvidence);
            await _store.RecordRouteFailureAsync(pendingRoute.Value, failureReason, setupEvidence, cancellationToken);
            await _store.RecordRouteReconciledAsync(failureReason, cancellationToken);
            WriteStateReport("ROUTE_FAILURE", failureReason, os, setupEvidence);
            Publish(
                "Provisioning Route Failed",
                failureReason,
                pendingRoute == ProvisioningRoute.PathAStandard ? "PROVISION:PATH_A:FAILED" : "PROVISION:PATH_B:FAILED",
                EngineeringOutcome.Failed);
            // Re-read so selection uses the statuses left by the failure record, not the stale
            // snapshot.
            state = _store.State;
        }

        ProvisioningRoute next = SelectNextRoute(state);
        string decisionDetail = BuildDecisionDetail(state, next);
        await _store.RecordRouteReconciledAsync(decisionDetail, cancellationToken);
        // The report carries the last stored setup evidence, which is not necessarily gathered on
        // this boot.
        WriteStateReport("ROUTE_DECISION", decisionDetail, os, state.LastSetupFailureEvidence);
        Publish(
            "Provisioning Route Selected",
            decisionDetail,
            next == ProvisioningRoute.PathAStandard ? "PROVISION:PATH_A:SELECTED" : "PROVISION:PATH_B:SELECTED",
            EngineeringOutcome.Verified);
        return new ProvisioningRouteDecision(next, decisionDetail, false);
    }

    /// <summary>
    /// Public entry that selects from the store's current state without probing the OS or recording
    /// anything.
    /// </summary>
    public ProvisioningRoute SelectNextRoute() => SelectNextRoute(_store.State);

    /// <summary>
    /// Only a failed Path A leads to Path B; every other status, including unknown values, yields
    /// Path A. Path B's own status is never consulted here.
    /// </summary>
    static ProvisioningRoute SelectNextRoute(EvbedexOperationalState state) => state.PathAStatus switch
    {
        ProvisioningRouteStatus.Failed => ProvisioningRoute.PathBLegacyCompatibility,
        ProvisioningRouteStatus.NotAttempted => ProvisioningRoute.PathAStandard,
        ProvisioningRouteStatus.Launched => ProvisioningRoute.PathAStandard,
        ProvisioningRouteStatus.Succeeded => ProvisioningRoute.PathAStandard,
        _ => ProvisioningRoute.PathAStandard,
    };

    /// <summary>
    /// Path B launched takes precedence over Path A launched, so with both Launched the pending
    /// route is Path B; with neither, the result is null.
    /// </summary>
    static ProvisioningRoute? GetPendingRoute(EvbedexOperationalState state) => state.PathBStatus switch
    {
        ProvisioningRouteStatus.Launched => ProvisioningRoute.PathBLegacyCompatibility,
        _ => state.PathAStatus switch
        {
            ProvisioningRouteStatus.Launched => ProvisioningRoute.PathAStandard,
            _ => null
        }
    };

    static bool WasRebootObservedAfterLaunch(EvbedexOperationalState state, ProvisioningRoute route)
    {
        // A route with no recorded launch boot never counts as rebooted.
        int? launchBoot = route == ProvisioningRoute.PathAStandard ? state.PathALaunchBootNumber : state.PathBLaunchBootNumber;
        // Strictly greater: launch boot 4 with BootCount 4 gives false, while BootCount 5 gives
        // true.
        return launchBoot is not null && state.BootCount > launchBoot.Value;
    }

    static string BuildDecisionDetail(EvbedexOperationalState state, ProvisioningRoute next)
    {
        if (next == ProvisioningRoute.PathBLegacyCompatibility)
        {
            // A blank stored Path A reason is replaced by a generic sentence so the detail never
            // ends empty.
            string reason = string.IsNullOrWhiteSpace(state.PathAFailureReason)
                ? "Path A is recorded as failed."
                : state.PathAFailureReason;
            return $"Boot {state.BootCount}: Path B selected because Path A failed. {reason}";
        }

        // A still-launched Path A gets the waiting message; NotAttempted, Succeeded and other
        // statuses get the first-route message.
        return state.PathAStatus is ProvisioningRouteStatus.Launched
            ? $"Boot {state.BootCount}: Path A remains active; EVBEDEX has not observed a post-launch reboot proving failure."
            : $"Boot {state.BootCount}: Path A selected as the first provisioning route for this mission.";
    }

    static string BuildFailureReason(ProvisioningRoute route, CurrentWindowsIdentityEvidence os, string evidence)
    {
        string routeName = route == ProvisioningRoute.PathAStandard ? "Path A" : "Path B";
        string reason = $"{routeName} was attempted on an earlier boot, but after reboot EVBEDEX still detects {os.ProductName} build {os.BuildNumber}; the expected Windows 11 transition was not verified.";
        // The evidence text is not embedded in the reason; it only chooses the closing sentence,
        // and the evidence itself goes into the report.
        return string.IsNullOrWhiteSpace(evidence)
            ? reason + " Windows Setup did not expose readable Panther error evidence."
            : reason + " Windows Setup evidence was captured in the EVBEDEX report.";
    }

    /// <summary>
    /// Checks the setup staging folder first, then the Windows Panther folder, with the error log
    /// before the action log in each. It returns the first file that yields matching lines.
    /// Duplicate paths are skipped case-insensitively.
    /// </summary>
    static string ReadWindowsSetupFailureEvidence()
    {
        // Appending the separator makes the root "C:\" so Path.Combine yields an absolute path
        // rather than a drive-relative "C:$WINDOWS.~BT".
        string systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        string[] candidates =
        [
            Path.Combine(systemDrive + Path.DirectorySeparatorChar, "$WINDOWS.~BT", "Sources", "Panther", "setuperr.log"),
            Path.Combine(systemDrive + Path.DirectorySeparatorChar, "$WINDOWS.~BT", "Sources", "Panther", "setupact.log"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Panther", "setuperr.log"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Panther", "setupact.log")
        ];

        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(candidate))
                    continue;

                // Takes the last 80 non-blank lines, keeps those with a failure signal, then the
                // last 8 of those. For example, 20 matches in the tail yield the 8 most recent.
                string[] failureLines = File.ReadLines(candidate)
                    .Where(static line => !string.IsNullOrWhiteSpace(line))
                    .TakeLast(80)
                    .Where(static line => ContainsFailureSignal(line))
                    .TakeLast(8)
                    .ToArray();
                // A readable file with no matches is passed over in favour of the next candidate.
                // The output is "SOURCE=path | line || line".
                if (failureLines.Length > 0)
                    return "SOURCE=" + candidate + " | " + string.Join(" || ", failureLines.Select(Collapse));
            }
            catch
            {
                // Setup evidence is diagnostic; unreadable setup folders must not escalate the original failure.
            }
        }
        // An empty result is what callers treat as no readable evidence.
        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive substring tests, so "0x" catches hex codes and "compat" catches any
    /// compatibility wording.
    /// </summary>
    static bool ContainsFailureSignal(string line)
        => line.Contains("error", StringComparison.OrdinalIgnoreCase)
           || line.Contains("fail", StringComparison.OrdinalIgnoreCase)
           || line.Contains("0x", StringComparison.OrdinalIgnoreCase)
           || line.Contains("block", StringComparison.OrdinalIgnoreCase)
           || line.Contains("compat", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting on a null separator array splits on all whitespace, so tabs and runs of spaces
    /// become single spaces and the ends are trimmed.
    /// </summary>
    static string Collapse(string value)
        => string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    void WriteStateReport(string eventName, string detail, CurrentWindowsIdentityEvidence os, string? evidence = null)
    {
        try
        {
            string directory = Path.Combine(RuntimePaths.Reports, "Provisioning Reports");
            Directory.CreateDirectory(directory);
            EvbedexOperationalState state = _store.State;
            // The boot count is padded to three digits (boot 7 gives Boot_007), followed by a UTC
            // timestamp to the second.
            string path = Path.Combine(directory, $"Provisioning_State_Boot_{state.BootCount:000}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.txt");
            StringBuilder builder = new();
            builder.AppendLine("SyriLio EVBEDEX Provisioning State Report");
            builder.AppendLine($"Event: {eventName}");
            builder.AppendLine($"RecordedUtc: {DateTime.UtcNow:O}");
            builder.AppendLine($"MissionId: {state.ActiveMissionId ?? "<none>"}");
            builder.AppendLine($"BootCount: {state.BootCount}");
            builder.AppendLine($"LaunchCount: {state.LaunchCount}");
            builder.AppendLine($"Checkpoint: {state.ProvisioningCheckpoint}");
            builder.AppendLine($"OS: {os.ProductName} | Build {os.BuildText}");
            builder.AppendLine($"PathA: {state.PathAStatus} | Attempts {state.PathAAttemptCount} | LaunchBoot {state.PathALaunchBootNumber}");
            builder.AppendLine($"PathA Failure: {state.PathAFailureReason ?? "<none>"}");
            builder.AppendLine($"PathB: {state.PathBStatus} | Attempts {state.PathBAttemptCount} | LaunchBoot {state.PathBLaunchBootNumber}");
            builder.AppendLine($"PathB Failure: {state.PathBFailureReason ?? "<none>"}");
            builder.AppendLine($"ActiveRoute: {state.ActiveRoute?.ToString() ?? "<none>"}");
            builder.AppendLine($"ResumeRequired: {state.ResumeRequired}");
            builder.AppendLine($"ResumeReason: {state.ResumeReason ?? "<none>"}");
            builder.AppendLine($"Detail: {detail}");
            if (!string.IsNullOrWhiteSpace(evidence))
                builder.AppendLine($"SetupEvidence: {evidence}");
            // UTF8Encoding(false) writes the report without a byte-order mark.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
        }
        catch
        {
            // Reporting must never erase the operational decision.
        }
    }

    /// <summary>
    /// Severity is Error only for Failed outcomes and Warning otherwise, including Verified. The
    /// detail fills both narratives, and the matrix code becomes the matrix narrative.
    /// </summary>
    void Publish(string title, string detail, string matrix, EngineeringOutcome outcome) => _eventBus.Publish(new EngineeringEvent { Engine = EngineeringEngine.ManagedMediaWorkspace, Category = EngineeringCategory.Media, Severity = outcome == EngineeringOutcome.Failed ? EngineeringSeverity.Error : EngineeringSeverity.Warning, Outcome = outcome, Lifecycle = EngineeringLifecyclePolicy.FromOutcome(outcome), Title = title, OwnerNarrative = detail, EngineeringNarrative = detail, MatrixNarrative = matrix, });
}
