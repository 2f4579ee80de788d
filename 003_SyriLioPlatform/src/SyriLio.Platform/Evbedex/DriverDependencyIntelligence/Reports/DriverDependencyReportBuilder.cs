using System.Text;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Reports;

internal static class DriverDependencyReportBuilder
{
    public static string Build(DriverDependencyPlan? plan)
    {
        // A null plan yields a short two-line waiting message instead of a report.
        if (plan is null)
            return "DRIVER DEPENDENCY INTELLIGENCE\nSTATE: WAITING FOR HARDWARE TRUTH AND DRIVER TRUTH";

        var report = new StringBuilder();
        report.AppendLine("DRIVER DEPENDENCY INTELLIGENCE — PHASE 1.1 OPERATIONAL PROOF");
        report.AppendLine(new string('=', 58));
        report.AppendLine($"Plan:         {plan.PlanId}");
        report.AppendLine($"Hardware:     {plan.HardwareTruthSnapshotId}");
        report.AppendLine($"Driver Truth: {plan.DriverTruthSnapshotId}");
        report.AppendLine($"Timestamp:    {plan.TimestampUtc:O}");
        report.AppendLine($"Duration:     {plan.Duration.TotalMilliseconds:N0} ms");
        // Confidence is a fraction shown as a percent with one decimal, so 0.875 prints as 87.5
        // with the current culture's percent sign.
        report.AppendLine($"Confidence:   {plan.Confidence:P1}");
        report.AppendLine($"Plan Ready:   {plan.PlanReady}");
        report.AppendLine($"Search Ready: {plan.CriticalSearchReady}");
        report.AppendLine($"Acquire Ready:{plan.CriticalAcquisitionReady}");
        report.AppendLine($"Recovery Ready:{plan.ProvisionRecoveryReady}");
        report.AppendLine($"Critical:     {plan.CriticalCount}");
        report.AppendLine($"Recommended:  {plan.RecommendedCount}");
        report.AppendLine($"Optional:     {plan.OptionalCount}");
        report.AppendLine($"Search:       {plan.SearchCount}");
        report.AppendLine($"Acquisition:  {plan.AcquisitionCount}");
        report.AppendLine();

        // Sections always print in this fixed order, each with its heading even when it has no
        // entries. A dependency whose priority is none of these three is never listed.
        foreach (var priority in new[] {
            DriverDependencyPriority.Critical,
            DriverDependencyPriority.Recommended,
            DriverDependencyPriority.Optional
        })
        {
            report.AppendLine(priority.ToString().ToUpperInvariant());
            report.AppendLine(new string('-', 28));

            foreach (var dependency in plan.Dependencies.Where(item => item.Priority == priority))
            {
                report.AppendLine($"[{dependency.Kind}] {dependency.DeviceName}");
                report.AppendLine($"  Manufacturer : {dependency.Manufacturer}");
                report.AppendLine($"  Identity     : {dependency.DeviceIdentity}");
                // An empty hardware ID list shows as N/A instead of an empty field.
                report.AppendLine($"  Hardware IDs : {(dependency.HardwareIds.Count == 0 ? "N/A" : string.Join(" | ", dependency.HardwareIds))}");
                report.AppendLine($"  Provider     : {dependency.InstalledProvider}");
                report.AppendLine($"  Version      : {dependency.InstalledVersion}");
                report.AppendLine($"  INF          : {dependency.InstalledInf}");
                report.AppendLine($"  Signed       : {dependency.InstalledDriverSigned}");
                report.AppendLine($"  Evidence     : {dependency.EvidenceState}");
                report.AppendLine($"  Need Conf.   : {dependency.DependencyConfidence:P1}");
                report.AppendLine($"  Identity Conf: {dependency.IdentityConfidence:P1}");
                report.AppendLine($"  Operational : {dependency.OperationalConfidence:P1}");
                report.AppendLine($"  Package Match: {dependency.PackageMatchConfidence:P1}");
                report.AppendLine($"  ADE Search   : {dependency.SearchEligible}");
                report.AppendLine($"  Acquire      : {dependency.AcquisitionEligible}");
                report.AppendLine($"  Why          : {dependency.Reason}");
                foreach (var evidence in dependency.Evidence)
                {
                    // Blank or whitespace-only evidence entries are skipped rather than printed as
                    // empty bullets.
                    if (!string.IsNullOrWhiteSpace(evidence)) report.AppendLine($"    - {evidence}");
                }
                report.AppendLine();
            }
        }

        // The WARNINGS section is left out entirely when there are none.
        if (plan.Warnings.Count > 0)
        {
            report.AppendLine("WARNINGS");
            foreach (var warning in plan.Warnings) report.AppendLine($"  - {warning}");
        }

        // Trimming removes the blank line left after the last dependency and the final newline, so
        // the report never ends in whitespace.
        return report.ToString().TrimEnd();
    }
}
