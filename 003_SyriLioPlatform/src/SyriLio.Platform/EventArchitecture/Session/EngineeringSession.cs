namespace SyriLio.Platform.EventArchitecture.Session
{
    /// <summary>
    /// Represents one bounded unit of SyriLio engineering work.
    /// A session begins when the platform begins working for the owner and ends
    /// when that unit of work is completed, cancelled, or interrupted.
    /// </summary>
    public sealed class EngineeringSession
    {
        /// <summary>
        /// This lock guards only the end and authorization timestamps. The event counter uses
        /// Interlocked instead.
        /// </summary>
        private readonly object _stateLock = new();
        private long _eventCount;
        private DateTime? _endedUtc;
        private DateTime? _provisioningAuthorizationUtc;

        public EngineeringSession()
            : this(Guid.NewGuid(), DateTime.UtcNow)
        {
        }

        public EngineeringSession(Guid sessionId, DateTime startedUtc)
        {
            // An empty Guid is refused so that every session carries a distinguishable identifier.
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException("A session must have a valid identifier.", nameof(sessionId));
            }

            SessionId = sessionId;
            // A time of Unspecified kind is treated as local by ToUniversalTime and shifted by the
            // machine's offset.
            StartedUtc = startedUtc.Kind == DateTimeKind.Utc
                ? startedUtc
                : startedUtc.ToUniversalTime();
        }

        public Guid SessionId { get; }

        public DateTime StartedUtc { get; }

        public DateTime? EndedUtc
        {
            get
            {
                lock (_stateLock)
                {
                    return _endedUtc;
                }
            }
        }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic where a plain long read might tear.
        /// </summary>
        public long EventCount => Interlocked.Read(ref _eventCount);

        public bool IsActive => EndedUtc is null;

        /// <summary>
        /// Records the moment the owner explicitly authorized automatic
        /// provisioning. This mirrors the Path selection handshake and remains
        /// separate from session lifecycle rights.
        /// </summary>
        public DateTime? ProvisioningAuthorizationUtc
        {
            get
            {
                lock (_stateLock)
                {
                    return _provisioningAuthorizationUtc;
                }
            }
        }

        public void RecordProvisioningAuthorization()
        {
            lock (_stateLock)
            {
                // Only the first call sets the time. Repeated authorizations keep the original
                // moment.
                _provisioningAuthorizationUtc ??= DateTime.UtcNow;
            }
        }

        /// <summary>
        /// While the session is active, this measures to the current time and keeps growing until
        /// Complete.
        /// </summary>
        public TimeSpan Elapsed => (EndedUtc ?? DateTime.UtcNow) - StartedUtc;

        internal long RegisterEvent()
        {
            return Interlocked.Increment(ref _eventCount);
        }

        public void Complete()
        {
            lock (_stateLock)
            {
                // The first Complete fixes the end time. Later calls leave it unchanged.
                _endedUtc ??= DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Short human-facing identifier suitable for an inspector surface.
        /// Full diagnostics should still retain SessionId.
        /// </summary>
        public string GetDisplayId()
        {
            // "N" gives 32 hex digits with no hyphens. The first eight become e.g. "3F2A-9C1B",
            // which is short and not guaranteed unique.
            var token = SessionId.ToString("N").ToUpperInvariant();
            return token[..4] + "-" + token.Substring(4, 4);
        }
    }
}
