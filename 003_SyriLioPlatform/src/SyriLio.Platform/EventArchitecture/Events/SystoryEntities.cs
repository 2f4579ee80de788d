/*
 * Holds three static helpers that share no state with each other: a fixed lookup from engine enum
 * values to identity tuples, a mapping from engineering outcomes to SYSTORY lifecycle states, and
 * a process-wide boot number and mission id guarded by a lock. Resolve and FromOutcome are pure
 * lookups with no call order. SystoryExecutionContext is the only mutable part: Configure sets
 * both values together, SetMission later replaces only the mission, and the two properties read
 * whatever was last written.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.EventArchitecture.Events
{
    /// <summary>
    /// Governed authored identity for the stable, finite engine set.
    /// Source Schematica and Schemata remain the canonical architecture artifacts;
    /// this catalog compiles the already-approved D3 identity answer into bounded C#
    /// until the source-side warehouse artifact can be authored and bound directly.
    /// </summary>
    public static class EngineeringIdentityCatalog
    {
        /// <summary>
        /// Any engine value missing from the table resolves to the Unknown entry instead of
        /// throwing. For example, EngineeringEngine.Recovery yields ("ENG-016", "Recovery Engine",
        /// "MOD-PROV", "Provisioning Manager"). The result is a tuple, so the private Identity
        /// record never leaves the class.
        /// </summary>
        public static (string EngineId, string EngineName, string ModuleId, string ModuleName) Resolve(EngineeringEngine engine)
        {
            // The indexer fallback cannot throw, because the table always contains an Unknown key.
            var identity = Identities.TryGetValue(engine, out var value)
                ? value
                : Identities[EngineeringEngine.Unknown];
            return (identity.EngineId, identity.EngineName, identity.ModuleId, identity.ModuleName);
        }

        /// <summary>
        /// The table holds 28 entries, ENG-000 through ENG-027, and each one uses one of two module
        /// pairs: MOD-CORE with SyriLio Platform, or MOD-PROV with Provisioning Manager. An enum
        /// member added without an entry here quietly takes the Unknown identity. Because the
        /// initializer uses the indexer, a repeated key overwrites the earlier entry rather than
        /// throwing.
        /// </summary>
        private static readonly IReadOnlyDictionary<EngineeringEngine, Identity> Identities =
            new Dictionary<EngineeringEngine, Identity>
            {
                [EngineeringEngine.Unknown] = new("ENG-000", "Unknown Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Workflow] = new("ENG-001", "Workflow Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.EvbedexMission] = new("ENG-002", "EVBEDEX Mission Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.Telemetry] = new("ENG-003", "Telemetry Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.HardwareDiscovery] = new("ENG-004", "Hardware Discovery Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.TelemetryDiscovery] = new("ENG-005", "Telemetry Discovery Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.DriverDiscovery] = new("ENG-006", "Driver Discovery Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.RestorePoint] = new("ENG-007", "CEDE Recovery Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.Compatibility] = new("ENG-008", "Compatibility Configuration Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.ManagedMediaWorkspace] = new("ENG-009", "Managed Media Workspace Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.SemanticAutomation] = new("ENG-010", "Semantic Automation Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.VerifiedInteraction] = new("ENG-011", "Verified Interaction Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.AssuredDriver] = new("ENG-012", "Assured Driver Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.DriverDependencyIntelligence] = new("ENG-013", "Driver Dependency Intelligence", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.Provisioning] = new("ENG-014", "Provisioning Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.WindowsSetup] = new("ENG-015", "Windows Setup Automation Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.Recovery] = new("ENG-016", "Recovery Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.System] = new("ENG-017", "System Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Security] = new("ENG-018", "Security Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Licensing] = new("ENG-019", "Licensing Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.DriveAwareness] = new("ENG-020", "Drive Awareness Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.HardwareTruth] = new("ENG-021", "Hardware Truth Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Platform] = new("ENG-022", "Platform Coordination Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Evbedex] = new("ENG-023", "EVBEDEX Coordination Engine", "MOD-CORE", "SyriLio Platform"),
                [EngineeringEngine.Assessment] = new("ENG-024", "Readiness Assessment Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.DriverTruth] = new("ENG-025", "Driver Truth Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.HostUiEvidence] = new("ENG-026", "Host UI Evidence Engine", "MOD-PROV", "Provisioning Manager"),
                [EngineeringEngine.PrivacyAction] = new("ENG-027", "Privacy Action Engine", "MOD-PROV", "Provisioning Manager")
            };

        /// <summary>
        /// Positional record that holds one row of the table; only Resolve reads it, and it returns
        /// the fields as a tuple.
        /// </summary>
        private sealed record Identity(
            string EngineId,
            string EngineName,
            string ModuleId,
            string ModuleName);
    }

    /// <summary>
    /// Adjudicates result meaning into SYSTORY lifecycle.
    /// Outcome describes what happened; this policy decides how SYSTORY must characterize it.
    /// </summary>
    public static class EngineeringLifecyclePolicy
    {
        /// <summary>
        /// Several outcomes collapse into one state. Started and InProgress both become Started.
        /// Skipped, Cancelled, Degraded and ActionRequired all become Degraded. Blocked becomes
        /// Failed. Unknown throws InvalidOperationException. Any value that is not a named member,
        /// such as an out-of-range cast, throws ArgumentOutOfRangeException, and so does a new enum
        /// member added without its own arm here.
        /// </summary>
        public static SystoryLifecycleState FromOutcome(EngineeringOutcome outcome) => outcome switch
        {
            EngineeringOutcome.Started => SystoryLifecycleState.Started,
            EngineeringOutcome.InProgress => SystoryLifecycleState.Started,
            EngineeringOutcome.Completed => SystoryLifecycleState.Completed,
            EngineeringOutcome.Verified => SystoryLifecycleState.Verified,
            EngineeringOutcome.Failed => SystoryLifecycleState.Failed,

            // Skip is not SYSTORY success: required work did not complete as requested.
            EngineeringOutcome.Skipped => SystoryLifecycleState.Degraded,

            // Cancellation is a distinct, truthful cessation, not rollback or failure.
            EngineeringOutcome.Cancelled => SystoryLifecycleState.Degraded,

            EngineeringOutcome.Degraded => SystoryLifecycleState.Degraded,
            EngineeringOutcome.ActionRequired => SystoryLifecycleState.Degraded,
            EngineeringOutcome.Unavailable => SystoryLifecycleState.Unavailable,
            EngineeringOutcome.Blocked => SystoryLifecycleState.Failed,

            EngineeringOutcome.Unknown => throw new InvalidOperationException(
                "EngineeringOutcome.Unknown cannot be promoted into a SYSTORY lifecycle."),

            _ => throw new ArgumentOutOfRangeException(
                nameof(outcome),
                outcome,
                "Every EngineeringOutcome requires an explicit lifecycle adjudication.")
        };
    }



    /// <summary>
    /// Ambient deterministic execution identity supplied by Workflow before Platform
    /// processes are started. This deliberately carries no wall-clock occurrence data.
    /// </summary>
    public static class SystoryExecutionContext
    {
        /// <summary>
        /// One lock guards both fields, so Configure replaces them as a pair. Each property takes
        /// the lock on its own, so reading BootNumber and then MissionId can straddle a Configure
        /// call.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Starts at 0, and Configure keeps it non-negative.
        /// </summary>
        private static long _bootNumber;
        /// <summary>
        /// Starts empty; every write path trims the value and turns null into an empty string.
        /// </summary>
        private static string _missionId = string.Empty;

        public static long BootNumber
        {
            get
            {
                lock (Gate)
                {
                    return _bootNumber;
                }
            }
        }

        public static string MissionId
        {
            get
            {
                lock (Gate)
                {
                    return _missionId;
                }
            }
        }

        /// <summary>
        /// Negative boot numbers clamp to zero, so -5 is stored as 0. The mission is overwritten
        /// every time: calling Configure(3) clears a mission set earlier, and " M1 " is stored as
        /// "M1".
        /// </summary>
        public static void Configure(long bootNumber, string? missionId = null)
        {
            lock (Gate)
            {
                _bootNumber = Math.Max(0, bootNumber);
                _missionId = missionId?.Trim() ?? string.Empty;
            }
        }

        /// <summary>
        /// Replaces only the mission and leaves the boot number untouched. A null argument becomes
        /// an empty string here, even though the parameter is declared non-nullable.
        /// </summary>
        public static void SetMission(string missionId)
        {
            lock (Gate)
            {
                _missionId = missionId?.Trim() ?? string.Empty;
            }
        }
    }
}
