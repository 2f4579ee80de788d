using System;

namespace SyriLio.Platform.EventArchitecture.Events
{
    /// <summary>
    /// An immutable record of one engineering event.
    /// It holds the per-Engine traceability data: facts, diagnostics,
    /// decisions, assessments, results and related narratives.
    /// </summary>
    public sealed record EngineeringEvent
    {
        /// <summary>The schema version written to every event.</summary>
        public const string CurrentSchemaVersion = "1.4";

        private SystoryLifecycleState _lifecycle;
        private bool _lifecycleWasExplicitlyAssigned;

        // ---- Header ----
        public string SchemaVersion { get; init; } = CurrentSchemaVersion;
        /// <summary>
        /// A new id is made only at construction; a 'with' copy keeps the same EventId unless one
        /// is given.
        /// </summary>
        public Guid EventId { get; init; } = Guid.NewGuid();
        public string ActionId { get; init; } = string.Empty;
        public string EventSemanticKey { get; init; } = string.Empty;
        public string EngineId { get; init; } = string.Empty;
        public string EngineName { get; init; } = string.Empty;
        public string ModuleId { get; init; } = string.Empty;
        public string Module { get; init; } = string.Empty;
        public SystoryActor Actor { get; init; } = SystoryActor.Evbedex;
        public string Action { get; init; } = string.Empty;
        public string Target { get; init; } = string.Empty;
        public string PreviousState { get; init; } = string.Empty;
        public string ResultingState { get; init; } = string.Empty;
        public string Evidence { get; init; } = string.Empty;

        // ---- Sequence and timing ----
        public long SequenceNumber { get; init; }
        /// <summary>
        /// The default UTC and local times come from separate clock reads, so they can differ
        /// slightly.
        /// </summary>
        public DateTimeOffset OccurredAtUtc { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset OccurredAtLocal { get; init; } = DateTimeOffset.Now;
        /// <summary>
        /// Stays 0 unless set; it is meaningful only with MonotonicClockFrequency.
        /// </summary>
        public long OccurredAtMonotonicTimestamp { get; init; }
        /// <summary>
        /// Ticks per second; a value of 0 means it was never set and must not be divided by.
        /// </summary>
        public long MonotonicClockFrequency { get; init; }
        public DateTimeOffset? StartedAtUtc { get; init; }
        public DateTimeOffset? CompletedAtUtc { get; init; }
        public long? StartedAtMonotonicTimestamp { get; init; }
        public long? CompletedAtMonotonicTimestamp { get; init; }
        /// <summary>
        /// Seconds equal ticks divided by frequency, for example 5,000,000 ticks at 10,000,000 =
        /// 0.5 s.
        /// </summary>
        public long? MonotonicElapsedTicks { get; init; }
        /// <summary>
        /// Compatibility UTC timestamp, kept alongside <see cref="OccurredAtUtc"/>.
        /// </summary>
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

        // ---- Session and correlation context ----
        public Guid SessionId { get; init; }

        // ---- Engineering context ----
        public EngineeringEngine Engine { get; init; }
        public EngineeringCategory Category { get; init; }
        public EngineeringSeverity Severity { get; init; }
        public EngineeringOutcome Outcome { get; init; }
        public string Title { get; init; } = string.Empty;
        public string OwnerNarrative { get; init; } = string.Empty;
        public string EngineeringNarrative { get; init; } = string.Empty;
        public string MatrixNarrative { get; init; } = string.Empty;
        public string Details { get; init; } = string.Empty;
        /// <summary>
        /// Defaults to full confidence; no range is enforced here.
        /// </summary>
        public double Confidence { get; init; } = 1.0;

        // ---- Lineage / cross-engine references ----
        /// <summary>
        /// Reference to another EngineeringEvent when this record is part of a
        /// cause-and-effect chain within or across Engines.
        /// </summary>
        public Guid? ParentEventId { get; init; }

        /// <summary>
        /// Grouping key for related events across multiple Engines.
        /// </summary>
        public Guid? CorrelationId { get; init; }

        /// <summary>The mission/experiment context this record belongs to, if any.</summary>
        public string MissionId { get; init; } = string.Empty;

        /// <summary>Process-restart counter.</summary>
        public long BootNumber { get; init; }

        /// <summary>Action attempt number.</summary>
        public int AttemptNumber { get; init; } = 1;

        // ---- Orthogonal state ----
        public required SystoryLifecycleState Lifecycle
        {
            get => _lifecycle;
            init
            {
                _lifecycle = value;
                // Set only when this init accessor runs; a 'with' copy keeps the flag, so an
                // explicitly assigned value is never confused with the enum default.
                _lifecycleWasExplicitlyAssigned = true;
            }
        }

        /// <summary>
        /// Lets callers tell an explicit Lifecycle apart from the default value left by a path that
        /// skips this init accessor.
        /// </summary>
        internal bool LifecycleWasExplicitlyAssigned => _lifecycleWasExplicitlyAssigned;

        /// <summary>Whether this event is eligible for the successor route.</summary>
        public bool? SuccessorEligible { get; init; }

        /// <summary>Route rationale, separate from narrative.</summary>
        public string SuccessorDecision { get; init; } = string.Empty;

        /// <summary>Optional duration of the event.</summary>
        public TimeSpan? Duration { get; init; }
    }
}
