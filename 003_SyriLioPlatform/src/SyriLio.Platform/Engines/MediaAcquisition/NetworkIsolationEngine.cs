/*
 * Takes physical network adapters offline before provisioning, and later judges whether an
 * interrupted isolation can be retried. IsolateAsync reads the adapters through WMI and records
 * the WLAN intent in the operational store. It then writes the adapter capture to disk, disables
 * each enabled adapter through PowerShell, and re-reads WMI to confirm.
 * AssessInterruptedPr2500RecoveryAsync reloads that capture file and passes it with a fresh WMI
 * read to Assess, which compares captured and live adapters by name.
 */
using System.Text.Json;
using SyriLio.Platform.Engines.NetworkDiagnostics;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.HardwareTruth.Providers;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.MediaAcquisition;

public sealed record NetworkAdapterCapture(string Name, string Description, bool Enabled);

/// <summary>
/// Snapshot of the adapter list and when it was taken; IsolateAsync writes it as JSON to
/// CapturePath and the recovery check reads it back.
/// </summary>
public sealed record ProvisioningNetworkAdapterState(DateTimeOffset CapturedUtc, IReadOnlyList<NetworkAdapterCapture> Adapters);

/// <summary>
/// PR-2500 network isolation: the owner's WLAN intent and the physical adapters are captured, then the adapters disabled, so Windows Setup
/// commits offline; the capture is evidence for recovery and for the post-provision restore.
/// </summary>
public sealed class NetworkIsolationEngine
{
    private readonly EvbedexOperationalStateStore _store;

    public NetworkIsolationEngine(EvbedexOperationalStateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public static string CapturePath => Path.Combine(RuntimePaths.EvidenceNetwork, "ProvisioningNetworkAdapterState.json");

    public async Task<(bool Success, string Detail)> IsolateAsync(CancellationToken cancellationToken)
    {
        // An empty list returns failure before anything is recorded or disabled.
        var adapters = ReadPhysicalAdapters();
        if (adapters.Count == 0)
            return (false, "No physical network adapter was observed; isolation cannot be proven.");

        var wlan = await WindowsWlanIntentEvidenceProvider.CaptureAsync(cancellationToken);
        await _store.RecordPreProvisionWlanIntentAsync(wlan.Intent, cancellationToken);

        // The capture is written before any adapter is disabled. A failure partway through the
        // loop therefore still leaves a record of which adapters were enabled beforehand.
        Directory.CreateDirectory(RuntimePaths.EvidenceNetwork);
        await File.WriteAllTextAsync(CapturePath, JsonSerializer.Serialize(new ProvisioningNetworkAdapterState(DateTimeOffset.UtcNow, adapters)), cancellationToken);

        // Adapters already disabled at capture time are skipped, and the first failed disable
        // returns at once, leaving earlier adapters disabled.
        foreach (var adapter in adapters.Where(adapter => adapter.Enabled))
        {
            var (exitCode, output) = await PowerShellRunner.RunAsync(
                $"Disable-NetAdapter -Name {PowerShellRunner.Quote(adapter.Name)} -Confirm:$false",
                TimeSpan.FromSeconds(30),
                cancellationToken);
            if (exitCode != 0)
                return (false, $"{adapter.Name} could not be disabled: {output}");
        }

        // A zero exit code is not taken as proof, so a fresh WMI read must show no enabled
        // physical adapter.
        var stillEnabled = ReadPhysicalAdapters().Where(adapter => adapter.Enabled).Select(adapter => adapter.Name).ToArray();
        if (stillEnabled.Length > 0)
            return (false, "Adapters still enabled after isolation: " + string.Join(", ", stillEnabled));

        // Records every captured name, including adapters that were already disabled before
        // isolation.
        await _store.RecordPreInstallNetworkIsolationVerifiedAsync(adapters.Select(adapter => adapter.Name), cancellationToken);
        return (true, "Physical adapters isolated: " + string.Join(", ", adapters.Select(adapter => adapter.Name)));
    }

    public Task<InterruptedPr2500RecoveryAssessment> AssessInterruptedPr2500RecoveryAsync(DateTimeOffset? stepStartedUtc, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            ProvisioningNetworkAdapterState? capture = null;
            if (File.Exists(CapturePath))
            {
                // A malformed file is treated like a missing one, so Assess refuses.
                try { capture = JsonSerializer.Deserialize<ProvisioningNetworkAdapterState>(File.ReadAllText(CapturePath)); }
                catch (JsonException) { capture = null; }
            }

            return Assess(capture, stepStartedUtc, ReadPhysicalAdapters());
        }, cancellationToken);

    /// <summary>Retry is safe only when the pre-PR-2500 adapters are known and none of them was left disabled.</summary>
    internal static InterruptedPr2500RecoveryAssessment Assess(
        ProvisioningNetworkAdapterState? capture,
        DateTimeOffset? stepStartedUtc,
        IReadOnlyList<NetworkAdapterCapture> live)
    {
        if (capture is null || capture.Adapters.Count == 0)
            return InterruptedPr2500RecoveryAssessment.Refused("The physical adapters captured before PR-2500 are not known.");

        // One minute of slack is allowed. For a step started at 10:00:00, a capture at 09:59:30
        // passes, but one at 09:58:30 is refused as belonging to an earlier run.
        if (stepStartedUtc is { } started && capture.CapturedUtc < started.AddMinutes(-1))
            return InterruptedPr2500RecoveryAssessment.Refused(
                $"The adapter capture ({capture.CapturedUtc:u}) predates the interrupted PR-2500 ({started:u}).", capture.CapturedUtc, capture.Adapters.Count);

        // An adapter counts as down when it was enabled at capture and its live match, by
        // case-insensitive name, is either absent or not enabled. Adapters that were disabled at
        // capture never block a retry.
        var down = capture.Adapters
            .Where(captured => captured.Enabled)
            .Where(captured => live.FirstOrDefault(adapter => string.Equals(adapter.Name, captured.Name, StringComparison.OrdinalIgnoreCase)) is not { Enabled: true })
            .Select(captured => captured.Name)
            .ToArray();
        return down.Length > 0
            ? InterruptedPr2500RecoveryAssessment.Refused(
                "Adapters left administratively down by the interrupted isolation: " + string.Join(", ", down), capture.CapturedUtc, capture.Adapters.Count, down)
            : InterruptedPr2500RecoveryAssessment.Allowed(capture.CapturedUtc, capture.Adapters.Count,
                $"All {capture.Adapters.Count} adapters captured before PR-2500 are enabled; the isolation may be retried.");
    }

    /// <summary>
    /// Rows with a blank NetConnectionID are dropped because disabling and recovery matching both
    /// work by that name.
    /// </summary>
    private static IReadOnlyList<NetworkAdapterCapture> ReadPhysicalAdapters() =>
        WmiQuery.Execute("SELECT NetConnectionID, Description, NetEnabled FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE")
            .Select(row => new NetworkAdapterCapture(WmiQuery.Text(row, "NetConnectionID"), WmiQuery.Text(row, "Description"), WmiQuery.Bool(row, "NetEnabled")))
            .Where(adapter => !string.IsNullOrWhiteSpace(adapter.Name))
            .ToArray();
}
