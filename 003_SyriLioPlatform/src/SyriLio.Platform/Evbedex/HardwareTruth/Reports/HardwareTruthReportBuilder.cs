/*
 * Renders a hardware truth snapshot as a plain-text report. It shows a header with timing and
 * confidence, a platform summary, one line per device by category, the provider results with any
 * errors, and the change delta against the previous inventory. A null snapshot yields a two-line
 * waiting message instead.
 */
using System.Text;
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Reports;

internal static class HardwareTruthReportBuilder
{
    public static string Build(HardwareTruthSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return
                "HARDWARE TRUTH\n" +
                "STATE: WAITING FOR DISCOVERY";
        }

        StringBuilder builder = new();
        builder.AppendLine("EVBEDEX HARDWARE TRUTH");
        builder.AppendLine(new string('=', 56));
        builder.AppendLine($"Snapshot:    {snapshot.SnapshotId}");
        builder.AppendLine($"Timestamp:   {snapshot.TimestampUtc:O}");
        builder.AppendLine($"Duration:    {snapshot.DiscoveryDuration.TotalMilliseconds:N0} ms");
        // P1 multiplies the fraction by 100 with one decimal, so 0.875 prints as 87.5 % in the
        // current culture's format.
        builder.AppendLine($"Confidence:  {snapshot.DiscoveryConfidence:P1}");
        builder.AppendLine($"State:       {(snapshot.Established ? "ESTABLISHED" : "NOT ESTABLISHED")}");
        builder.AppendLine();

        // Value is applied to the joined string, so N/A appears only when both parts are blank. A
        // blank manufacturer with model X prints just "X" after trimming.
        builder.AppendLine($"Computer:    {Value($"{snapshot.Computer.Manufacturer} {snapshot.Computer.Model}")} ({Value(snapshot.Computer.Name)})");
        builder.AppendLine($"Firmware:    {Value($"{snapshot.Firmware.Manufacturer} {snapshot.Firmware.Version}")}; Board {Value(snapshot.Firmware.BaseboardProduct)}");
        builder.AppendLine($"OS:          {Value(snapshot.OperatingSystem.Caption)} build {Value(snapshot.OperatingSystem.BuildNumber)} {snapshot.OperatingSystem.Architecture}");
        // The TPM specification and readiness are shown only when a TPM is present.
        builder.AppendLine($"TPM:         {(snapshot.Tpm.Present ? $"present, spec {Value(snapshot.Tpm.SpecificationVersion)}, ready {snapshot.Tpm.Ready}" : "not observed")}");
        // The enabled or disabled state is shown only when Secure Boot is supported.
        builder.AppendLine($"Secure Boot: {(snapshot.SecureBoot.Supported ? (snapshot.SecureBoot.Enabled ? "enabled" : "disabled") : "unsupported")}");
        builder.AppendLine();

        foreach (var processor in snapshot.Processors)
            builder.AppendLine($"[CPU] {processor.Name}: {processor.Cores} cores / {processor.LogicalProcessors} threads, {processor.MaxClockMhz} MHz");
        foreach (var module in snapshot.Memory)
            builder.AppendLine($"[RAM] {Value(module.Bank)}: {module.CapacityBytes / (1024d * 1024 * 1024):N1} GB {Value(module.Manufacturer)} {module.SpeedMhz} MHz");
        foreach (var disk in snapshot.Storage)
            builder.AppendLine($"[DISK] {Value(disk.Model)}: {disk.SizeBytes / 1_000_000_000d:N0} GB {Value(disk.InterfaceType)} {Value(disk.MediaType)}");
        foreach (var gpu in snapshot.Graphics)
            builder.AppendLine($"[GPU] {gpu.Name}: driver {Value(gpu.DriverVersion)}");
        foreach (var adapter in snapshot.NetworkDevices)
            builder.AppendLine($"[NET] {adapter.Name}: {Value(adapter.AdapterType)} {(adapter.Physical ? "physical" : "virtual")} {(adapter.Enabled ? "enabled" : "disabled")}");
        // USB devices and sensors are only counted, not listed.
        builder.AppendLine($"[USB] {snapshot.UsbDevices.Count} device instances");
        builder.AppendLine($"[SENSORS] {snapshot.Sensors.Count}");
        builder.AppendLine();

        builder.AppendLine("PROVIDERS");
        foreach (var observation in snapshot.ProviderObservations)
        {
            // Provider name is padded to 24 characters, status to 6, and the duration is
            // right-aligned in 8, so the rows line up as columns.
            builder.AppendLine($"  {observation.Provider,-24} {(observation.Success ? "OK" : "FAILED"),-6} {observation.Duration.TotalMilliseconds,8:N0} ms  {observation.Summary}");
            if (!string.IsNullOrWhiteSpace(observation.Error))
                builder.AppendLine($"    Error: {observation.Error}");
        }

        builder.AppendLine();
        builder.AppendLine("DELTA");
        // When HasChanges is false, the added, removed and changed lists are not printed.
        if (!snapshot.Delta.HasChanges)
        {
            builder.AppendLine("  No hardware change since the previous inventory.");
        }
        else
        {
            // Added items are marked +, removed items -, and changed items ~.
            foreach (var added in snapshot.Delta.Added) builder.AppendLine($"  + {added}");
            foreach (var removed in snapshot.Delta.Removed) builder.AppendLine($"  - {removed}");
            foreach (var changed in snapshot.Delta.Changed) builder.AppendLine($"  ~ {changed}");
        }

        return builder.ToString();
    }

    private static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
}
