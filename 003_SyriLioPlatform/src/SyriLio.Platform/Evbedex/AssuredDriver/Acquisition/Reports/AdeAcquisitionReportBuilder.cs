/*
 * Renders an acquisition snapshot as a plain-text report. The header carries identifiers,
 * duration, state and counts, followed by one block per package and then an optional warnings
 * list. A null snapshot yields a two-line waiting message instead.
 */
using System.Text;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Reports;

internal static class AdeAcquisitionReportBuilder
{
    public static string Build(AdeAcquisitionSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return
                "ADE ACQUISITION\n" +
                "STATE: WAITING FOR DDI PLAN";
        }

        StringBuilder builder = new();
        builder.AppendLine("ASSURED DRIVER ENGINE — ACQUISITION");
        builder.AppendLine(new string('=', 56));
        builder.AppendLine($"Acquisition: {snapshot.AcquisitionId}");
        builder.AppendLine($"DDI plan:    {snapshot.DdiPlanId}");
        builder.AppendLine($"Timestamp:   {snapshot.TimestampUtc:O}");
        builder.AppendLine($"Duration:    {snapshot.Duration.TotalMilliseconds:N0} ms");
        // AcquireReady takes precedence: it prints READY whatever State holds; otherwise the state
        // name is upper-cased.
        builder.AppendLine($"State:       {(snapshot.AcquireReady ? "READY" : snapshot.State.ToString().ToUpperInvariant())}");
        // Counts print as validated/requested overall, then split into network and supporting
        // packages, for example 5/7 (network 2/3, supporting 3/4).
        builder.AppendLine($"Validated:   {snapshot.ValidatedCount}/{snapshot.RequestedCount} (network {snapshot.NetworkValidatedCount}/{snapshot.NetworkRequestedCount}, supporting {snapshot.SupportingValidatedCount}/{snapshot.SupportingRequestedCount})");
        builder.AppendLine($"Graph:       {snapshot.DependencyGraph.Nodes.Count} nodes, {snapshot.DependencyGraph.ProvenNodeCount} proven, {snapshot.DependencyGraph.ExportEligibleCount} exportable");
        builder.AppendLine();

        foreach (AdePackageResult package in snapshot.Packages)
        {
            builder.AppendLine($"[{package.Kind}] {package.DeviceName} — {(package.Validated ? "VALIDATED" : "REJECTED")}");
            // Blank INF name or version each become N/A, so a package without either prints "N/A
            // N/A".
            builder.AppendLine($"  INF          : {Value(package.InfName)} {Value(package.DriverVersion)}");
            builder.AppendLine($"  Hardware ID  : {Value(package.HardwareId)}");
            // The vault path is printed as stored, without the N/A substitution.
            builder.AppendLine($"  Vault        : {package.VaultPath}");
            // Hashes is the number of file entries recorded for the package.
            builder.AppendLine($"  Evidence     : Exported={package.Exported} INF={package.InfPresent} CAT={package.CatalogPresent} Signed={package.SignatureEvidencePresent} Hashes={package.Files.Count}");
            builder.AppendLine($"  Message      : {package.Message}");
            builder.AppendLine();
        }

        // The warnings section is omitted entirely when there are none.
        if (snapshot.Warnings.Count > 0)
        {
            builder.AppendLine("WARNINGS");
            foreach (string warning in snapshot.Warnings)
                builder.AppendLine("  - " + warning);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Blank or whitespace becomes N/A, and any other value is trimmed.
    /// </summary>
    private static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "N/A" : value.Trim();
}
