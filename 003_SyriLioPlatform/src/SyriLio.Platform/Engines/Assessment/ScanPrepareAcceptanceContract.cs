/*
 * Decides whether a completed provisioning assessment may move on to the next stage by turning its
 * checks and the durable operational state into blocking reasons and warnings. Evaluate first
 * checks that each required key appears exactly once. It then grades every check against the
 * must-pass and degraded-tolerated key sets. Next it adds the restart and network-recovery
 * conditions from the state, and last, when asked, the committed-bookmark condition. The result
 * record builds a one-line summary from those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriLio.Platform.Engines.Assessment;

/// <summary>
/// Durable SCAN-PREPARE-ACCEPTANCE/1.0 successor admission semantics.
/// Network Recovery Readiness, where required, must pass and leave a durable
/// Scan WLAN-intent baseline.
/// </summary>
public static class ScanPrepareAcceptanceContract
{
    public const string ContractId = "SCAN-PREPARE-ACCEPTANCE";
    public const string ContractVersion = "1.0";

    /// <summary>
    /// Each key must match exactly one check, ignoring case, so a missing or duplicated key blocks
    /// admission.
    /// </summary>
    private static readonly string[] RequiredKeys =
    [
        "windows.version", "system.architecture", "security.admin", "system.pendingrestart",
        "platform.firmware", "platform.uefi", "platform.secureboot", "platform.tpm",
        "compatibility.cpu", "compatibility.windows11", "storage.available", "storage.health",
        "storage.cleanup", "services.windowsupdate", "services.installer", "recovery.restorepoint",
        "environment.power", "network.connectivity", "drivers.hardware", "drivers.network.plan",
        "drivers.dependencies", "drivers.vault", "network.recovery.readiness", "compatibility.prepared"
    ];

    /// <summary>
    /// Keys whose status must be Pass; any other status adds a blocker even when the check itself
    /// is not blocking.
    /// </summary>
    private static readonly HashSet<string> MustBePass = new(StringComparer.OrdinalIgnoreCase)
    {
        "windows.version", "system.architecture", "security.admin", "storage.available",
        "storage.health", "services.windowsupdate", "services.installer", "recovery.restorepoint",
        "network.connectivity", "drivers.hardware", "drivers.network.plan", "drivers.dependencies",
        "drivers.vault", "compatibility.prepared"
    };

    /// <summary>
    /// The only keys whose Unknown or InsufficientEvidence disposition gives a warning instead of a
    /// blocker, and then only when the check is not blocking.
    /// </summary>
    private static readonly HashSet<string> AllowedDegraded = new(StringComparer.OrdinalIgnoreCase)
    {
        "platform.firmware", "platform.uefi", "platform.secureboot", "platform.tpm",
        "environment.power"
    };

    public static ScanPrepareAcceptanceResult Evaluate(
        ProvisioningAssessmentResult assessment,
        SyriLio.Platform.Evbedex.Continuity.EvbedexOperationalState state,
        bool requireBookmark)
    {
        var blockers = new List<string>();
        var warnings = new List<string>();
        foreach (var key in RequiredKeys)
        {
            var found = assessment.Checks.Where(check => string.Equals(check.Key, key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (found.Length != 1) blockers.Add($"Required Scan action '{key}' resolved {found.Length} time(s); exactly one is required.");
        }
        // Every check is graded here, including keys outside RequiredKeys, and one check can add
        // up to three blockers.
        foreach (var check in assessment.Checks)
        {
            if ((check.IsBlocking || check.Status == AssessmentStatus.Blocked))
                blockers.Add(check.OwnerLabel + ": " + check.Summary);
            if (MustBePass.Contains(check.Key) && check.Status != AssessmentStatus.Pass)
                blockers.Add(check.OwnerLabel + " did not reach its required verified-pass disposition.");
            if (check.EvidenceDisposition == AssessmentEvidenceDisposition.Degraded && !check.IsBlocking)
                warnings.Add(check.OwnerLabel + ": evidence is degraded but successor-admissible. " + check.Summary);
            if (check.EvidenceDisposition is AssessmentEvidenceDisposition.Unknown or AssessmentEvidenceDisposition.InsufficientEvidence)
            {
                if (AllowedDegraded.Contains(check.Key) && !check.IsBlocking)
                    warnings.Add($"{check.OwnerLabel}: evidence remains {check.EvidenceDisposition}.");
                else blockers.Add($"{check.OwnerLabel}: required evidence remains {check.EvidenceDisposition}.");
            }
        }
        // A missing pending-restart check counts as no restart observed, because the
        // null-conditional comparison is then false.
        var restartObserved = assessment.Checks.FirstOrDefault(check => string.Equals(check.Key, "system.pendingrestart", StringComparison.OrdinalIgnoreCase))?.Status == AssessmentStatus.ActionRequired;
        if (restartObserved && !state.PreProvisionRestartRequired) blockers.Add("Pending restart was observed but the durable pre-provision restart obligation was not recorded.");
        var network = assessment.Checks.FirstOrDefault(check => string.Equals(check.Key, "network.recovery.readiness", StringComparison.OrdinalIgnoreCase));
        // A missing network check, or one marked NotRequired, skips both network conditions.
        if (network is not null && network.EvidenceDisposition != AssessmentEvidenceDisposition.NotRequired)
        {
            if (network.Status != AssessmentStatus.Pass) blockers.Add("Network Recovery Readiness did not reach its verified predecessor-baseline disposition.");
            if (state.ScanWlanIntentBaseline is null) blockers.Add("Network Recovery Readiness did not leave a durable Scan WLAN-intent baseline.");
        }
        // Taken before the bookmark condition, so that condition is checked only when every other
        // rule has passed.
        var successor = blockers.Count == 0;
        if (requireBookmark && successor && (!state.ScanPrepareAccepted || string.IsNullOrWhiteSpace(state.ScanPrepareAcceptanceVerdictId) || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId)))
            blockers.Add("Mission Evidence Bookmark / Scan acceptance verdict has not been durably committed.");
        // With requireBookmark, a bookmark blocker raises the count to 1 and the result becomes
        // ineligible; any warning sets ReadyWithDegradedCoverage even when blockers exist.
        return new ScanPrepareAcceptanceResult(successor && (!requireBookmark || blockers.Count == 0), warnings.Count > 0, blockers, warnings);
    }
}

public sealed record ScanPrepareAcceptanceResult(bool SuccessorEligible, bool ReadyWithDegradedCoverage, IReadOnlyList<string> BlockingReasons, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Blocking reasons, joined with single spaces, take precedence over the degraded-coverage
    /// message.
    /// </summary>
    public string Summary => BlockingReasons.Count != 0 ? string.Join(" ", BlockingReasons) : ReadyWithDegradedCoverage ? "Scan / Prepare accepted with known non-blocking degraded evidence." : "Scan / Prepare accepted.";
}
