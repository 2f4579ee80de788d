/*
 * Holds a fixed, read-only table of ten named storage territories and looks them up by name. Each
 * entry is built through one private factory that passes the path, descriptive text, a protection
 * class and three eligibility flags to the CanonicalTerritory constructor. Get scans the table in
 * declaration order, so lookups depend only on the list below and never change at runtime.
 */
namespace SyriLio.Platform.Runtime;

/// <summary>
/// Canonical EVBEDEX territories. These are candidate targets only. A PASS may
/// admit reads, creates, writes, moves, or migration only after explicit
/// evidence; registry membership is not a permission grant.
/// </summary>
public static class CanonicalTerritoryRegistry
{
    /// <summary>
    /// Walks Territories linearly and returns the first entry whose Name matches ordinally while
    /// ignoring case, so "systory" finds "SYSTORY", but "OwnerVault" does not find "Owner Vault"
    /// because the space is part of the name. Null, empty or whitespace input throws
    /// ArgumentException before the scan. An unregistered name throws KeyNotFoundException instead
    /// of returning null, so callers need no null check.
    /// </summary>
    public static CanonicalTerritory Get(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        foreach (var territory in Territories)
        {
            if (string.Equals(territory.Name, name, StringComparison.OrdinalIgnoreCase))
                return territory;
        }
        throw new KeyNotFoundException($"Canonical EVBEDEX territory '{name}' is not registered.");
    }

    /// <summary>
    /// Forwards its arguments positionally, in the same order, to the CanonicalTerritory
    /// constructor. The three booleans are adjacent and share a type, so reordering parameters here
    /// or in the constructor would silently swap flags. Named arguments at the call sites below
    /// guard only this method's parameter names.
    /// </summary>
    private static CanonicalTerritory Territory(
        string name,
        string candidatePath,
        string purpose,
        string protectionExpectation,
        CanonicalProtectionClass protectionClass,
        bool authorityBearing,
        bool acceptedEvidenceEligible,
        bool normalRehydrationEligible)
    {
        return new CanonicalTerritory(
            name,
            candidatePath,
            purpose,
            protectionExpectation,
            protectionClass,
            authorityBearing,
            acceptedEvidenceEligible,
            normalRehydrationEligible);
    }

    /// <summary>
    /// Built once by the static initializer. Because Get returns the first case-insensitive match,
    /// adding a name that differs only by case would make the later entry unreachable. As listed,
    /// Evidence is the only entry with acceptedEvidenceEligible set. The five authority-bearing
    /// entries are exactly the five with normalRehydrationEligible set. Owner Vault is the only
    /// OwnerProtected entry.
    /// </summary>
    public static IReadOnlyList<CanonicalTerritory> Territories { get; } =
    [
        Territory("State", RuntimePaths.State,
            "Current normalized operational and mission state",
            "Protected internal; atomic writes", CanonicalProtectionClass.MachineSealed,
            authorityBearing: true, acceptedEvidenceEligible: false, normalRehydrationEligible: true),

        Territory("Evidence", RuntimePaths.Evidence,
            "Integrity-bound observations and acceptance material",
            "Protected internal; identity, correlation, and integrity required", CanonicalProtectionClass.EvidenceSealed,
            authorityBearing: true, acceptedEvidenceEligible: true, normalRehydrationEligible: true),

        Territory("SYSTORY", RuntimePaths.ProtectedSystory,
            "Durable adjudicated machine and action truth",
            "Append/commit authority; never UI-owned", CanonicalProtectionClass.EvidenceSealed,
            authorityBearing: true, acceptedEvidenceEligible: false, normalRehydrationEligible: true),

        Territory("Sensory", RuntimePaths.Sensory,
            "Provider observations and specialist operational/trend state",
            "Protected internal; observation is not Mission Authority", CanonicalProtectionClass.MachineSealed,
            authorityBearing: false, acceptedEvidenceEligible: false, normalRehydrationEligible: false),

        Territory("Forensics", RuntimePaths.Forensics,
            "Rejected, corrupt, reset, migration, and failure material",
            "Protected internal; never normal rehydration input", CanonicalProtectionClass.EvidenceSealed,
            authorityBearing: false, acceptedEvidenceEligible: false, normalRehydrationEligible: false),

        Territory("Runtime", RuntimePaths.CanonicalRuntime,
            "Mission runtime locks, staging, temp, and transaction support",
            "Protected internal; deterministic recovery support", CanonicalProtectionClass.MachineSealed,
            authorityBearing: true, acceptedEvidenceEligible: false, normalRehydrationEligible: true),

        Territory("Logs", RuntimePaths.ProtectedLogs,
            "Diagnostics and engineering trace",
            "Non-authoritative projection; secrets excluded", CanonicalProtectionClass.MachineSealed,
            authorityBearing: false, acceptedEvidenceEligible: false, normalRehydrationEligible: false),

        Territory("Construct", RuntimePaths.Construct,
            "Reserved EVBEDEX reasoning, conversation, and provider boundary",
            "Protected; model output remains untrusted", CanonicalProtectionClass.MachineSealed,
            authorityBearing: false, acceptedEvidenceEligible: false, normalRehydrationEligible: false),

        Territory("Migration", RuntimePaths.Migration,
            "Versioned topology migration state and registry",
            "Protected internal; resumable verified checkpoints", CanonicalProtectionClass.MachineSealed,
            authorityBearing: true, acceptedEvidenceEligible: false, normalRehydrationEligible: true),

        Territory("Owner Vault", RuntimePaths.OwnerVault,
            "Owner-visible recovery payloads, media, reports, and exports",
            "Owner accessible; never canonical authority", CanonicalProtectionClass.OwnerProtected,
            authorityBearing: false, acceptedEvidenceEligible: false, normalRehydrationEligible: false)
    ];
}
