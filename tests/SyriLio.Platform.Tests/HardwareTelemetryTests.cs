/*
 * Covers several telemetry paths. It tests the telemetry hub's readiness signal and the
 * instrumentation service on a machine whose sensor provider reports nothing. It also checks the
 * discovery agent report, hardware-truth correlation against the last saved inventory, and
 * window-identity diagnostics read from a JSON-lines evidence file. Tests that touch the runtime
 * tree first reset it, so file contents from other tests cannot leak in.
 */
using System.Text.Json;
using SyriLio.Platform.Engines.InstrumentationDiscovery;
using SyriLio.Platform.Engines.WindowIdentity;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.HardwareTruth.Correlation;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using SyriLio.Platform.Evbedex.HardwareTruth.Inventory;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;
using SyriLio.Platform.Evbedex.HardwareTruth.Reports;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class HardwareTelemetryTests
{
    [Fact]
    public async Task CoherentSnapshotMakesTheHubReadyAndReachesTheHud()
    {
        // A snapshot that starts as Unavailable but carries CPU and memory readings counts as
        // coherent. Publishing it resolves readiness as Ready and hands subscribers the same
        // instance, once.
        var hub = new TelemetryHub();
        var seen = new List<TelemetrySnapshot>();
        hub.SnapshotUpdated += seen.Add;
        var coherent = TelemetrySnapshot.Unavailable(TimeSpan.Zero, "sampled") with
        {
            Cpu = new CpuTelemetry("CPU", 4, 8, 12.5, 48, 3200, "CPU Total", "Package"),
            Memory = new MemoryTelemetry(40, 6.4, 9.6, "Memory")
        };

        hub.Publish(coherent);
        var readiness = await hub.WaitForReadinessAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(TelemetryReadinessState.Ready, readiness.State);
        Assert.True(readiness.Resolved);
        Assert.Same(coherent, Assert.Single(seen));
    }

    [Fact]
    public async Task SensorlessSamplingLeavesTelemetryDegradedAtTheTimeout()
    {
        var hub = new TelemetryHub();
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that raises
        // SnapshotUpdated.
        var first = new TaskCompletionSource<TelemetrySnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Sampling keeps producing snapshots; TrySetResult keeps the first and ignores the rest
        // without throwing.
        hub.SnapshotUpdated += snapshot => first.TrySetResult(snapshot);
        await using var service = new SystemInstrumentationService(hub);
        var discovered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.DiscoveryCompleted += report => discovered.TrySetResult(report);
        var events = new List<string>();
        // Events are collected under a lock because the handler and the assertions below may run
        // on different threads.
        void Collect(EngineeringEvent published) { lock (events) events.Add(published.EventSemanticKey); }
        EngineeringEventBus.Instance.Subscribe(Collect);

        // Waits are bounded: 10 s for a first sample and 30 s for discovery. Readiness gets only
        // 200 ms because with no sensors it can only settle as Degraded, not Ready.
        await service.StartAsync();
        var sample = await first.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var readiness = await hub.WaitForReadinessAsync(TimeSpan.FromMilliseconds(200));
        await discovered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.True(service.IsRunning);
        // The service is stopped before unsubscribing, so its shutdown events are still collected.
        await service.StopAsync();
        EngineeringEventBus.Instance.Unsubscribe(Collect);

        // With no sensor data, the sample is partial. CPU load and name stay null, and session
        // network bytes are null or 0.
        Assert.True(sample.IsPartial);
        Assert.Null(sample.Cpu.TotalLoadPercent);
        Assert.Null(sample.Cpu.Name);
        Assert.True(sample.Network.SessionBytesReceived is null or 0);
        Assert.Equal(TelemetryReadinessState.Degraded, readiness.State);
        Assert.False(service.IsRunning);
        Assert.NotNull(service.LatestDiscoveryReport);
        lock (events)
        {
            // Expected event keys: the sensor provider reports itself degraded, and discovery
            // still completes as verified.
            Assert.Contains("boot.instrumentation.provider.librehardwaremonitor.degraded", events);
            Assert.Contains("boot.instrumentation.discovery.verified", events);
        }
    }

    [Fact]
    public async Task DiscoveryRefreshKeepsTheAgentReportAndAnnouncesIt()
    {
        // Uses a fresh hub and never starts sampling, so only the on-demand discovery path runs.
        await using var service = new SystemInstrumentationService(new TelemetryHub());
        string? announced = null;
        service.DiscoveryCompleted += report => announced = report;

        var report = await service.RefreshDiscoveryAsync();

        Assert.StartsWith("EVBEDEX TELEMETRY DISCOVERY AGENT", report);
        // Off Windows, the provider scan cannot run and the report must say FAILED.
        if (!OperatingSystem.IsWindows())
            Assert.Contains("Provider scan state ................ FAILED", report);
        // The returned report, the stored latest report and the announced report must be the same
        // text.
        Assert.Equal(report, service.LatestDiscoveryReport);
        Assert.Equal(report, announced);
    }

    [Fact]
    public void HardwareTruthCorrelatesFragmentsComparesWithTheLastInventoryAndReportsIt()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var started = DateTime.UtcNow;
        // Builds a WMI fragment with fixed computer identity and whatever processors are passed
        // in.
        HardwareDiscoveryFragment Wmi(params ProcessorIdentity[] processors) => new(
            new ProviderObservation("WMI", true, TimeSpan.FromMilliseconds(40), 0.9, "WMI observed.", new Dictionary<string, string>()),
            Computer: new ComputerIdentity("Contoso", "Desk 9", "DESK-9", "x64-based PC"),
            Processors: processors);
        // A failed provider observation with the error "no driver", which must still appear in the
        // first report.
        var failedSensors = new HardwareDiscoveryFragment(
            new ProviderObservation("LibreHardwareMonitor", false, TimeSpan.Zero, 0, "Sensor inventory failed.", new Dictionary<string, string>(), "no driver"));
        var cpu = new ProcessorIdentity("Contoso CPU", "Contoso", 8, 16, "BFEBFBFF000906EA", 3600);
        var store = new HardwareTruthInventoryStore();
        var correlation = new HardwareCorrelationEngine();

        // With no saved inventory, the first correlation is Established with an empty delta.
        // Saving it makes it the baseline that LoadPrevious returns for the second pass.
        var first = correlation.Correlate([Wmi(cpu), failedSensors], store.LoadPrevious(), started, TimeSpan.FromSeconds(1));
        store.Save(first, HardwareTruthReportBuilder.Build(first));
        // The second pass adds a copy of the CPU whose ProcessorId is SECOND. The delta lists it
        // under a key built as CPU:id:name.
        var second = correlation.Correlate([Wmi(cpu, cpu with { ProcessorId = "SECOND" })], store.LoadPrevious(), started, TimeSpan.FromSeconds(1));
        var report = HardwareTruthReportBuilder.Build(second);

        Assert.True(first.Established);
        Assert.False(first.Delta.HasChanges);
        Assert.Equal(["CPU:SECOND:Contoso CPU"], second.Delta.Added);
        Assert.Contains("Computer:    Contoso Desk 9 (DESK-9)", report);
        Assert.Contains("[CPU] Contoso CPU: 8 cores / 16 threads, 3600 MHz", report);
        Assert.Contains("  + CPU:SECOND:Contoso CPU", report);
        Assert.Contains("LibreHardwareMonitor", HardwareTruthReportBuilder.Build(first));
        Assert.Contains("Error: no driver", HardwareTruthReportBuilder.Build(first));
        // Saving also writes the latest report file under the hardware-truth reports folder.
        Assert.True(File.Exists(Path.Combine(RuntimePaths.HardwareTruthReports, "HardwareTruth_Latest.txt")));
        // Without a correlation, the builder returns the fixed waiting text.
        Assert.Equal("HARDWARE TRUTH\nSTATE: WAITING FOR DISCOVERY", HardwareTruthReportBuilder.Build(null));
    }

    [Fact]
    public void WindowIdentityReportsShowTheRecordedWindowsAndTheirIssues()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        // Builds rows that differ only in event name and verified flag.
        WindowIdentityObservation Observation(string @event, bool verified) => new(
            DateTime.UtcNow, "PM-006", "PathA", "PR-1200", "SemanticAutomation", "MediaCreationTool", 4242, 777,
            "Windows 11 Setup", 551, 155, 818, 720, "Normal", verified, @event);
        // The last row written, an unverified IDENTITY_LOST, is what the reports show as the
        // latest event and raise as an issue.
        File.WriteAllLines(Path.Combine(RuntimePaths.EvidenceWie, "window-identity.jsonl"),
        [
            JsonSerializer.Serialize(Observation("WINDOW_ACQUIRED", true)),
            JsonSerializer.Serialize(Observation("IDENTITY_LOST", false))
        ]);

        Assert.True(WindowIdentityEngine.HasDiagnosticIssues);
        Assert.Contains("LATEST EVENT ........... IDENTITY_LOST", WindowIdentityEngine.BuildLiveDiagnosticReport());
        Assert.Contains("WINDOW_ACQUIRED", WindowIdentityEngine.BuildSystoryDiagnosticReport());
        Assert.Contains("IDENTITY_LOST          VERIFIED=NO", WindowIdentityEngine.BuildIssueReport());

        // A row appended later (another writer, the corridor) is picked up by the running reader.
        File.AppendAllLines(Path.Combine(RuntimePaths.EvidenceWie, "window-identity.jsonl"), [JsonSerializer.Serialize(Observation("SETUP_WINDOW_ACQUIRED", true))]);
        Assert.Contains("LATEST EVENT ........... SETUP_WINDOW_ACQUIRED", WindowIdentityEngine.BuildLiveDiagnosticReport());
    }
}
