/*
 * Renders a discovery snapshot as a plain-text report. It starts with a header of ids, timing,
 * overall confidence and adapter counts. Then comes one block per adapter with its driver details
 * and a tick-or-cross checklist of confidence evidence, followed by any warnings. A null snapshot
 * instead yields a fixed two-line waiting message.
 */
using System;
using System.Linq;
using System.Text;

using SyriLio.Platform.Evbedex.AssuredDriver.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Reports;

internal static class AssuredDriverReportBuilder
{
    public static string Build(
        AssuredDriverDiscoverySnapshot? snapshot)
    {
        // Null means no snapshot exists yet. This early return joins its lines with a literal \n,
        // while the AppendLine body uses the environment newline.
        if (snapshot is null)
        {
            return
                "ADE DISCOVERY\n" +
                "STATE: WAITING FOR HARDWARE TRUTH";
        }

        StringBuilder builder = new();

        builder.AppendLine(
            "ASSURED DRIVER ENGINE — PHASE 1 DISCOVERY");
        builder.AppendLine(new string('=', 56));

        builder.AppendLine(
            $"Snapshot:   {snapshot.SnapshotId}");

        builder.AppendLine(
            $"Truth:      {snapshot.HardwareTruthSnapshotId}");

        builder.AppendLine(
            $"Timestamp:  {snapshot.TimestampUtc:O}");

        // N0 rounds to whole milliseconds with group separators, so 1234.6 ms prints as 1,235
        // under an English culture.
        builder.AppendLine(
            $"Duration:   {snapshot.Duration.TotalMilliseconds:N0} ms");

        // P1 scales by 100 and keeps one decimal, so a confidence of 0.873 prints as 87.3 with a
        // percent sign.
        builder.AppendLine(
            $"Confidence: {snapshot.DiscoveryConfidence:P1}");

        builder.AppendLine(
            $"Ethernet:   {snapshot.EthernetCount}");

        builder.AppendLine(
            $"Wi-Fi:      {snapshot.WiFiCount}");

        builder.AppendLine(
            $"Active:     {snapshot.ActiveCount}");

        builder.AppendLine();

        foreach (NetworkDriverIdentity adapter
            in snapshot.Adapters)
        {
            builder.AppendLine(
                $"[{adapter.AdapterKind}] {adapter.DeviceName}");

            builder.AppendLine(
                $"  Manufacturer : {adapter.Manufacturer}");

            builder.AppendLine(
                $"  PNP Device ID: {Value(adapter.PnpDeviceId)}");

            // Several hardware ids share one line, separated by " | ", and an empty list prints
            // N/A.
            builder.AppendLine(
                $"  Hardware IDs : {(adapter.HardwareIds.Count == 0 ? "N/A" : string.Join(" | ", adapter.HardwareIds))}");

            builder.AppendLine(
                $"  Provider     : {adapter.DriverProvider}");

            builder.AppendLine(
                $"  Version      : {adapter.DriverVersion}");

            // A missing driver date prints N/A, and a present one shows only year, month and day.
            builder.AppendLine(
                $"  Driver Date  : {adapter.DriverDateUtc?.ToString("yyyy-MM-dd") ?? "N/A"}");

            builder.AppendLine(
                $"  INF          : {adapter.InfName}");

            builder.AppendLine(
                $"  Signed       : {adapter.IsSigned}");

            builder.AppendLine(
                $"  Enabled      : {adapter.IsEnabled}");

            builder.AppendLine(
                $"  Active       : {adapter.IsActive}");

            builder.AppendLine(
                $"  Confidence   : {adapter.Confidence:P1}");

            // ================================================================
            // CONFIDENCE BASIS
            // ================================================================

            builder.AppendLine(
                "  Confidence Basis:");

            // These marks are display only. They are computed here from the adapter's fields and
            // do not change its Confidence or Established.
            builder.AppendLine(
                $"    {(adapter.IsPhysical ? "✓" : "✗")} Physical adapter identified");

            builder.AppendLine(
                $"    {(!string.IsNullOrWhiteSpace(adapter.PnpDeviceId) ? "✓" : "✗")} PNP identity available");

            // This passes only when some hardware id contains VEN_ or VID_ in any letter case. A
            // list whose ids lack both markers gets a cross.
            builder.AppendLine(
                $"    {(adapter.HardwareIds.Count > 0 && adapter.HardwareIds.Any(id => id.Contains("VEN_", StringComparison.OrdinalIgnoreCase) || id.Contains("VID_", StringComparison.OrdinalIgnoreCase)) ? "✓" : "✗")} Hardware ID verified");

            // Provider, version and INF are compared case-sensitively against the exact text
            // Unknown, so a blank value still gets a tick.
            builder.AppendLine(
                $"    {(adapter.DriverProvider != "Unknown" ? "✓" : "✗")} Driver provider verified");

            builder.AppendLine(
                $"    {(adapter.DriverVersion != "Unknown" ? "✓" : "✗")} Driver version verified");

            builder.AppendLine(
                $"    {(adapter.InfName != "Unknown" ? "✓" : "✗")} INF package verified");

            builder.AppendLine(
                $"    {(adapter.IsSigned ? "✓" : "✗")} Signed driver verified");

            builder.AppendLine(
                $"  Note         : {adapter.DiscoveryNote}");

            builder.AppendLine();
        }

        // The WARNINGS heading is left out entirely when the list is empty.
        if (snapshot.Warnings.Count > 0)
        {
            builder.AppendLine("WARNINGS");

            foreach (string warning
                in snapshot.Warnings)
            {
                builder.AppendLine(
                    $"  - {warning}");
            }
        }

        // TrimEnd drops the blank line appended after the last adapter block, so the report ends
        // without trailing newlines.
        return builder
            .ToString()
            .TrimEnd();
    }

    /// <summary>
    /// Maps null, empty or whitespace-only text to N/A. Here it is used only for the PNP device id.
    /// </summary>
    private static string Value(
        string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "N/A"
            : value;
    }
}
