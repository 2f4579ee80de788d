/*
 * Maps event descriptions onto short action identifiers. ForAssessment looks up an assessment key,
 * and Resolve picks an identifier for a whole EngineeringEvent. Resolve prefers an id the event
 * already carries, then tries a case-insensitive lookup by the event's title, and otherwise yields
 * an empty string. Both lookup tables are static, built once when the class is first used and only
 * read afterwards, so callers need no setup or call order.
 */
namespace SyriLio.Platform.EventArchitecture.Events;

/// <summary>
/// Stable engineering nomenclature attached to the existing narrative spine.
/// It resolves meaning before presentation and does not create a parallel log.
/// </summary>
public static class EngineeringActionCatalog
{
    /// <summary>
    /// Assessment keys are compared with OrdinalIgnoreCase, so "Platform.TPM" and "platform.tpm"
    /// find the same entry. The initializer uses indexer assignment, so a repeated key would
    /// quietly keep its last value instead of throwing; keep each key unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AssessmentIds =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["windows.version"] = "SC-0100",
            ["system.architecture"] = "SC-0110",
            ["security.admin"] = "SC-0120",
            ["system.pendingrestart"] = "SC-0130",
            ["platform.firmware"] = "SC-0140",
            ["platform.uefi"] = "SC-0150",
            ["platform.secureboot"] = "SC-0160",
            ["platform.tpm"] = "SC-0170",
            ["compatibility.cpu"] = "SC-0180",
            ["compatibility.windows11"] = "SC-0190",
            ["storage.available"] = "SC-0200",
            ["storage.health"] = "SC-0210",
            ["storage.cleanup"] = "SC-0220",
            ["services.windowsupdate"] = "SC-0230",
            ["services.installer"] = "SC-0240",
            ["recovery.restorepoint"] = "SC-0250",
            ["environment.power"] = "SC-0260",
            ["network.connectivity"] = "SC-0270",
            ["drivers.hardware"] = "SC-0280",
            ["drivers.network.plan"] = "SC-0290",
            ["drivers.dependencies"] = "SC-0300",
            ["drivers.vault"] = "SC-0310",
            ["compatibility.prepared"] = "SC-0320",
            ["network.recovery.readiness"] = "SC-0325"
        };

    /// <summary>
    /// Keyed by the exact title text, with only letter case tolerated: punctuation, spacing and
    /// wording must match, so "Scan / Prepare Accepted" will not match "Scan/Prepare Accepted". The
    /// same indexer-assignment rule applies here, so a duplicate title would override the earlier
    /// entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EventTitleIds =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Hardware Truth Discovery Started"] = "SC-0005",
            ["Hardware Truth Established"] = "SC-0006",
            ["TPM Version Resolved"] = "SC-0175",
            ["TPM Version Unresolved"] = "SC-0179",
            ["Telemetry Recovery Started"] = "SC-0007",
            ["Telemetry Recovery Failed"] = "SC-0008",
            ["Telemetry Online"] = "SC-0009",
            ["Telemetry Unavailable"] = "SC-0010",
            ["ADE Discovery Started"] = "SC-0400",
            ["ADE Discovery Complete"] = "SC-0410",
            ["ADE Discovery Incomplete"] = "SC-0415",
            ["DDI Analysis Started"] = "SC-0430",
            ["DDI Search Ready"] = "SC-0440",
            ["DDI Plan Requires Correlation"] = "SC-0445",
            ["ADE Acquisition Started"] = "SC-0460",
            ["ADE Package Reused"] = "SC-0470",
            ["ADE Package Export"] = "SC-0475",
            ["ADE Dependency Correlation Complete"] = "SC-0465",
            ["ADE Acquire Ready"] = "SC-0480",
            ["ADE Acquisition Requires Attention"] = "SC-0485",
            ["Recovery Resources Secured"] = "SC-0490",
            ["Windows 11 Compatibility Configuration Prepared"] = "SC-0510",
            ["Windows 11 Compatibility Configuration Reconciled"] = "SC-0515",
            ["Windows 11 Compatibility Preparation Failed"] = "SC-0519",
            ["Activation requested"] = "AG-0010",
            ["Fingerprint generated"] = "AG-0020",
            ["License Page Synchronized"] = "AG-0030",
            ["License Verified"] = "AG-0100",
            ["Terms Accepted"] = "AG-0110",
            ["Automation Authorization Granted"] = "AG-0120",
            ["Provisioning Authorization Recorded"] = "AG-0130",
            ["Scan / Prepare Accepted"] = "SC-0330",
            ["EVBEDEX Safety Checkpoint Started"] = "PR-0400",
            ["CEDE Administrative Authority Verified"] = "PR-0310",
            ["CEDE Recovery Analysis"] = "PR-0320",
            ["CEDE Recovery Services Restored"] = "PR-0330",
            ["EVBEDEX Safety Checkpoint Stopped"] = "PR-0390",
            ["ISO Candidate Found"] = "PR-1410",
            ["ISO Candidate Not Reusable"] = "PR-1420",
            ["Reusable ISO Not Found"] = "PR-1430",
            ["Windows 11 ISO Adopted"] = "PR-1440",
            ["ISO Selected Automatically"] = "PR-1445",
            ["Windows 11 ISO Verified"] = "PR-1450",
            ["ISO Adoption Failed"] = "PR-1490",
            ["Media Acquisition Started"] = "PR-0500",
            ["Existing Windows 11 ISO Reused"] = "PR-1510",
            ["MCT ISO Acquisition Started"] = "PR-1520",
            ["Media Creation Tool Downloading"] = "PR-1530",
            ["Media Creation Tool Verified"] = "PR-1540",
            ["MCT Launch Staged"] = "PR-1550",
            ["Media Acquisition Cancelled"] = "PR-1580",
            ["Media Acquisition Stopped"] = "PR-1585",
            ["Provisioning Route Selected"] = "PR-1000",
            ["Provisioning Route Succeeded"] = "PR-1610",
            ["Provisioned Machine Reconciled"] = "PR-1620",
            ["Provisioning Route Failed"] = "PR-1690",
            ["Windows Setup Preflight All Clear"] = "PR-1710",
            ["Windows Setup Preflight Hold"] = "PR-1790",
            ["Windows Setup Preparation Complete"] = "PR-1810",
            ["Network Isolation Starting"] = "PR-1820",
            ["Network Isolation Failed"] = "PR-1825",
            ["Network Isolation Verified"] = "PR-1830",
            ["Ready to Install"] = "PR-1840",
            ["Installation Could Not Start"] = "PR-1845",
            ["Windows 11 Installation Started"] = "PR-1850",
            ["Upgrade Content Confirmed"] = "PR-1860",
            ["Setup Update Policy Applied"] = "PR-1865",
            ["Windows Setup Terms Accepted"] = "PR-1870",
            ["Windows Setup Preparing"] = "PR-1875",
            ["Path B Setup Synchronized"] = "PR-1880",
            ["Windows Setup Closed"] = "PR-1890",
            ["Unsupported Hardware Acknowledged"] = "PR-1905",
            ["Path A Compatibility Warning Accepted"] = "PR-1910",
            ["Path A Compatibility Block Confirmed"] = "PR-1920",
            ["Semantic Automation Active"] = "PR-2000",
            ["Automation Synchronized"] = "PR-2010",
            ["Automation Guidance Required"] = "PR-2090",
            ["PM-006 Provisioning Sequence Stopped"] = "PR-9900",
            ["Post-Provision Driver Assurance"] = "PR-9200",
            ["Storage Device Connected"] = "HU-0100",
            ["Storage Device Removed"] = "HU-0110"
        };


    /// <summary>
    /// Returns the identifier for an assessment key, or an empty string when the key is unknown;
    /// for example "STORAGE.HEALTH" yields "SC-0210". The key must not be null, because a
    /// Dictionary lookup rejects a null key with ArgumentNullException.
    /// </summary>
    public static string ForAssessment(string key)
    {
        return AssessmentIds.TryGetValue(key, out var actionId) ? actionId : string.Empty;
    }

    /// <summary>
    /// Resolves an event's action identifier in priority order: explicit ActionId first, then
    /// title, then empty. The event itself must not be null, since its properties are read without
    /// a check.
    /// </summary>
    public static string Resolve(EngineeringEvent engineeringEvent)
    {
        // An explicit id wins even when the title is also in the table; a whitespace-only id
        // counts as absent and falls through to the title lookup.
        if (!string.IsNullOrWhiteSpace(engineeringEvent.ActionId))
        {
            // Normalizes the caller-supplied id, so " pr-1850 " becomes "PR-1850", matching the
            // uppercase form stored in the table.
            return engineeringEvent.ActionId.Trim().ToUpperInvariant();
        }

        // A null title becomes empty so the lookup below never receives a null key, which the
        // Dictionary would reject with an exception.
        var title = engineeringEvent.Title ?? string.Empty;
        // The match ignores case: a title of "telemetry online" returns "SC-0009" exactly as
        // stored.
        if (EventTitleIds.TryGetValue(title, out var actionId))
        {
            return actionId;
        }

        // With no explicit id and no title match, the caller receives an empty string whatever the
        // semantic catalog returns.
        return string.IsNullOrWhiteSpace(EngineeringEventSemanticCatalog.Resolve(engineeringEvent))
            ? string.Empty
            : string.Empty;
    }
}
