/*
 * Checks after provisioning whether the owner's network came back, and escalates in steps. The
 * checkpoint call compares the live network with the stored WLAN intent, then tries a targeted
 * restore: it re-enables isolated adapters, reconnects the WLAN profile and polls. Only if that
 * fails does it record the reset in the store, run the two netsh resets and schedule a restart.
 * The restoration call must run on a later boot; it polls until the network satisfies the intent
 * or the settle budget runs out, then records either verified or attention in the store.
 */
using System.Diagnostics;
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.PostProvision;

/// <summary>
/// Post-provision network recovery (PR-9100, PR-9120): compares the live network with the WLAN intent
/// recorded before provisioning, restores it in place where a targeted restore is enough, and otherwise
/// commits one Windows network reset with a restart; on a later boot it settles the network within a
/// bounded budget and records the reset verified only when the owner's network is satisfied.
/// </summary>
public sealed class PostProvisionNetworkRecoveryEngine
{
    /// <summary>
    /// With the defaults, settling observes every 5 s for up to 2 minutes, which is at most about
    /// 25 observations.
    /// </summary>
    private static readonly TimeSpan DefaultSettleBudget = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SettleInterval = TimeSpan.FromSeconds(5);

    private readonly EvbedexOperationalStateStore _store;
    private readonly Func<CancellationToken, Task<LiveNetworkTruth>> _observe;
    private readonly TimeSpan _settleBudget;

    public PostProvisionNetworkRecoveryEngine(
        EvbedexOperationalStateStore store,
        Func<CancellationToken, Task<LiveNetworkTruth>>? observeNetwork = null,
        TimeSpan? settleBudget = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The default observer skips the internet probe, and Satisfaction never reads
        // ExternalConnectivityVerified anyway.
        _observe = observeNetwork ?? (token => LiveNetworkTruthObserver.ObserveAsync(token, includeInternetProbe: false));
        _settleBudget = settleBudget ?? DefaultSettleBudget;
    }

    /// <summary>
    /// The pre-provision intent takes precedence and the scan baseline is the fallback; with
    /// neither, only the physical-path check can satisfy.
    /// </summary>
    private WlanConnectionIntent? Intent => _store.State.PreProvisionWlanIntent ?? _store.State.ScanWlanIntentBaseline;

    public async Task<EvbedexMissionStepResult> ExecuteNetworkResetCheckpointAsync()
    {
        // Any level other than NotSatisfied, including a plain wired path, counts as already
        // restored.
        var before = Satisfaction(Intent, await _observe(CancellationToken.None));
        var disposition = before != PostProvisionOwnerNetworkSatisfaction.NotSatisfied
            ? PostProvisionTargetedRestoreDisposition.AlreadyRestored
            : await TryTargetedRestoreAsync();

        // RequiresReset matches no case and falls through to the reset below.
        switch (disposition)
        {
            case PostProvisionTargetedRestoreDisposition.AlreadyRestored:
                return EvbedexMissionStepResult.AlreadySatisfied($"The owner's network is already in place ({before}); no network reset is required.");
            case PostProvisionTargetedRestoreDisposition.Restored:
                return EvbedexMissionStepResult.Completed("The isolated adapters and the owner's WLAN profile were restored in place; no network reset is required.");
        }

        // The issue is recorded before either command runs, so the record exists even when a
        // command then fails.
        await _store.RecordPostProvisionNetworkResetIssuedAsync();
        // && short-circuits, so int ip reset runs only when winsock reset exits with 0.
        var reset = await RunAsync("netsh.exe", "winsock reset") && await RunAsync("netsh.exe", "int ip reset");
        if (!reset)
        {
            await _store.RecordPostProvisionNetworkAttentionAsync("The Windows network reset could not be committed.");
            return EvbedexMissionStepResult.Failed("The Windows network reset could not be committed.");
        }

        // If the restart cannot be scheduled, the step is still Completed; the message then asks
        // for a manual restart.
        var scheduled = await RunAsync("shutdown.exe", "/r /t 60 /c \"SyriLio: restart to complete the Windows network reset.\"");
        return scheduled
            ? EvbedexMissionStepResult.Completed($"Network reset committed on boot {_store.State.BootCount}; one restart is scheduled.")
            : EvbedexMissionStepResult.Completed($"Network reset committed on boot {_store.State.BootCount}; restart Windows once to finish it.");
    }

    public async Task<EvbedexMissionStepResult> ExecuteNetworkRestorationAsync()
    {
        var state = _store.State;
        // Enforces the order of the two steps. With a reset recorded on boot 4, restoration fails
        // on boot 4 and proceeds on boot 5. With no reset recorded, it proceeds at once.
        if (state.PostProvisionNetworkResetIssuedBootNumber is int resetBoot && state.BootCount <= resetBoot)
            return EvbedexMissionStepResult.Failed($"Network restoration needs a boot after the reset (reset boot {resetBoot}, current boot {state.BootCount}).");

        var result = await SettleAsync(CancellationToken.None);
        if (!result.Satisfied)
        {
            await _store.RecordPostProvisionNetworkAttentionAsync(result.FinalProofDetail);
            return EvbedexMissionStepResult.Failed(result.FinalProofDetail);
        }

        await _store.RecordPostProvisionNetworkResetVerifiedAsync();
        return EvbedexMissionStepResult.Completed(result.FinalProofDetail);
    }

    private async Task<PostProvisionNetworkSettleResult> SettleAsync(CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var attempt = 0;
        while (true)
        {
            attempt++;
            var live = await _observe(cancellationToken);
            var satisfaction = Satisfaction(Intent, live);
            var satisfied = satisfaction != PostProvisionOwnerNetworkSatisfaction.NotSatisfied;
            // The budget is checked only after an observation, so at least one observation always
            // happens, and the last one may start just before the budget ends.
            if (satisfied || clock.Elapsed >= _settleBudget)
            {
                return new PostProvisionNetworkSettleResult(satisfied, satisfaction, false, attempt, clock.Elapsed,
                    satisfied
                        ? $"Owner network satisfied ({satisfaction}) after {attempt} observation(s): {live.Detail}"
                        : $"The owner's network was not restored within {_settleBudget.TotalSeconds:N0} s: {live.Detail}");
            }

            // Cancellation during the delay throws; the shown caller passes
            // CancellationToken.None.
            await Task.Delay(SettleInterval, cancellationToken);
        }
    }

    /// <summary>How far the live network meets the intent recorded before provisioning.</summary>
    internal static PostProvisionOwnerNetworkSatisfaction Satisfaction(WlanConnectionIntent? intent, LiveNetworkTruth live)
    {
        // SSID matching applies only when the intent says the machine was connected and the SSID
        // is known.
        if (intent is { WasConnected: true } && !string.IsNullOrWhiteSpace(intent.Ssid))
        {
            // The comparison is ordinal, so an SSID differing only in case is not an exact match
            // and falls to the later checks.
            if (live.WlanAssociated && string.Equals(live.WlanSsid, intent.Ssid, StringComparison.Ordinal))
                return PostProvisionOwnerNetworkSatisfaction.ExactOwnerIntent;
            // When a Wi-Fi adapter is up with a gateway but no SSID was read, the network is
            // accepted as functional.
            if (live.WlanAssociated && string.IsNullOrWhiteSpace(live.WlanSsid) && live.GatewayPresent)
                return PostProvisionOwnerNetworkSatisfaction.FunctionalExpectedWlanIdentityUnobservable;
        }

        // Any intent, or none, can still be met by an underlay with a gateway. For example, intent
        // SSID Home with live SSID Guest and a gateway gives FunctionalPhysicalPath.
        return live.PhysicalUnderlayAvailable && live.GatewayPresent
            ? PostProvisionOwnerNetworkSatisfaction.FunctionalPhysicalPath
            : PostProvisionOwnerNetworkSatisfaction.NotSatisfied;
    }

    private async Task<PostProvisionTargetedRestoreDisposition> TryTargetedRestoreAsync()
    {
        // Each isolated adapter is re-enabled with a 30 s limit. Start failures, timeouts and
        // cancellation are swallowed and the exit code is not checked, so the poll below is the
        // only judge.
        foreach (var adapter in _store.State.IntentionallyIsolatedNetworkAdapters)
        {
            try
            {
                await PowerShellRunner.RunAsync($"Enable-NetAdapter -Name {PowerShellRunner.Quote(adapter)} -Confirm:$false", TimeSpan.FromSeconds(30), CancellationToken.None);
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
            {
            }
        }

        // Reconnects only when a non-empty profile name was recorded; the exit status is ignored.
        if (Intent is { WasConnected: true, ProfileName: { Length: > 0 } profile })
            await RunAsync("netsh.exe", $"wlan connect name=\"{profile}\"");

        // Polls up to six times, 5 s apart, which is about 30 s, before reporting that a reset is
        // needed.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            if (Satisfaction(Intent, await _observe(CancellationToken.None)) != PostProvisionOwnerNetworkSatisfaction.NotSatisfied)
                return PostProvisionTargetedRestoreDisposition.Restored;
            await Task.Delay(SettleInterval);
        }

        return PostProvisionTargetedRestoreDisposition.RequiresReset;
    }

    private static async Task<bool> RunAsync(string fileName, string arguments)
    {
        try
        {
            // Output is not redirected; success means exit code 0, and a missing executable gives
            // false instead of throwing.
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true });
            if (process is null)
                return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
