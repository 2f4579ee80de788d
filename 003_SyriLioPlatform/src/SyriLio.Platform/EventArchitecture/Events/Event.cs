/*
 * A process-wide singleton that stamps and delivers engineering events. Publish first rejects
 * events without an explicitly assigned lifecycle. Then, under one lock, it takes a sequence
 * number from the current session, resolves action, semantic and engine identity from the
 * catalogs, fills blank fields with defaults, stamps both clocks and copies the subscriber list.
 * Callbacks run after the lock is released. BeginSession completes the current session and
 * installs a new one, and events published afterwards carry the new SessionId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SyriLio.Platform.EventArchitecture.Session;

namespace SyriLio.Platform.EventArchitecture.Events;
/// <summary>
/// Shared synchronous Engineering Event Bus.
///
/// Behavioral contract:
/// - every published EngineeringEvent receives immediate SequenceNumber and SessionId identity
/// - UTC timestamp is assigned at publication
/// - subscriber callbacks are snapshotted before delivery so the canonical evidence lock is never
///   held while UI, ChronicleStore, Interpretation, CEDE, or other consumers react
/// - subscriber exceptions are isolated so one broken observer cannot silence the spine
///
/// Architectural rule:
/// Nothing else in EVBEDEX should host a meaningful competing event spine for important engineering history.
/// </summary>
public sealed class EngineeringEventBus
{
    /// <summary>
    /// Lazy's default thread-safety mode builds exactly one bus, even when several threads touch
    /// Instance first at the same time.
    /// </summary>
    private static readonly Lazy<EngineeringEventBus> _instance =
        new Lazy<EngineeringEventBus>(() => new EngineeringEventBus());

    public static EngineeringEventBus Instance => _instance.Value;

    /// <summary>
    /// Guards both _subscribers and _currentSession; every read and write of those two fields
    /// happens under this lock.
    /// </summary>
    private readonly object _syncRoot = new object();

    private readonly List<Action<EngineeringEvent>> _subscribers =
        new List<Action<EngineeringEvent>>();

    /// <summary>
    /// A session exists from construction, so Publish works even if BeginSession is never called.
    /// </summary>
    private EngineeringSession _currentSession = new EngineeringSession();

    private EngineeringEventBus()
    {
    }

    /// <summary>
    /// Returns a reference to the session object. A later BeginSession completes that same object,
    /// so holding the reference does not keep it current.
    /// </summary>
    public EngineeringSession CurrentSession
    {
        get
        {
            lock (_syncRoot)
            {
                return _currentSession;
            }
        }
    }

    /// <summary>
    /// Each access takes the lock separately, so two reads can return different ids if BeginSession
    /// runs between them.
    /// </summary>
    public Guid SessionId => CurrentSession.SessionId;

    public void BeginSession()
    {
        lock (_syncRoot)
        {
            // Completing the old session and swapping in the new one happen under the same lock
            // that Publish uses to register events. No event can therefore be registered on a
            // session after it completes.
            _currentSession.Complete();
            _currentSession = new EngineeringSession();
        }
    }

    public void Subscribe(Action<EngineeringEvent> subscriber)
    {
        ArgumentNullException.ThrowIfNull(subscriber);

        lock (_syncRoot)
        {
            // Duplicates are detected by delegate equality, meaning the same method on the same
            // target. A handler subscribed twice is therefore called once per event.
            if (!_subscribers.Contains(subscriber))
            {
                _subscribers.Add(subscriber);
            }
        }
    }

    public void Unsubscribe(Action<EngineeringEvent> subscriber)
    {
        // Unlike Subscribe, a null argument here is silently ignored.
        if (subscriber == null)
        {
            return;
        }

        lock (_syncRoot)
        {
            _subscribers.Remove(subscriber);
        }
    }

    public void Publish(EngineeringEvent engineeringEvent)
    {
        ArgumentNullException.ThrowIfNull(engineeringEvent);

        // The check runs before any lock or sequence number, so a rejected event consumes no
        // sequence number.
        if (!engineeringEvent.LifecycleWasExplicitlyAssigned)
        {
            throw new InvalidOperationException(
                "EngineeringEvent lifecycle must be explicitly assigned by the publisher; the Event Bus will not manufacture lifecycle authority.");
        }

        EngineeringEvent publishedEvent;
        Action<EngineeringEvent>[] subscribersSnapshot;

        lock (_syncRoot)
        {
            var session = _currentSession;
            // The sequence number and the enrichment below are assigned in one critical section.
            // Delivery happens outside the lock, however, so events published concurrently from
            // different threads can reach subscribers out of sequence order.
            var sequenceNumber = session.RegisterEvent();

            var resolvedActionId = EngineeringActionCatalog.Resolve(engineeringEvent);
            var resolvedEventSemanticKey = EngineeringEventSemanticCatalog.Resolve(engineeringEvent);
            // The engine-wide identity defaults apply only to fields the publisher left blank;
            // non-blank EngineId, EngineName, ModuleId and Module are kept as they are.
            var defaultIdentity = EngineeringIdentityCatalog.Resolve(engineeringEvent.Engine);

            var occurredAtUtc = DateTimeOffset.UtcNow;
            var occurredAtLocal = occurredAtUtc.ToLocalTime();
            var monotonicTimestamp = Stopwatch.GetTimestamp();
            var monotonicFrequency = Stopwatch.Frequency;

            // When Action is blank, the title takes its place, and a null title leaves Action
            // null.
            var resolvedAction = string.IsNullOrWhiteSpace(engineeringEvent.Action)
                ? engineeringEvent.Title
                : engineeringEvent.Action;

            // Evidence falls back to Details, then to MatrixNarrative. MatrixNarrative is used as
            // it is, even if it is blank.
            var resolvedEvidence = string.IsNullOrWhiteSpace(engineeringEvent.Evidence)
                ? (!string.IsNullOrWhiteSpace(engineeringEvent.Details)
                    ? engineeringEvent.Details
                    : engineeringEvent.MatrixNarrative)
                : engineeringEvent.Evidence;

            // Builds a copy, so the caller's event object is unchanged and only subscribers see
            // the enriched version. MissionId comes from the event, then SystoryExecutionContext,
            // then "EVBEDEX-STARTUP-" followed by the session id as 32 hex digits. A BootNumber of
            // zero or less takes the context value. AttemptNumber is clamped, so 0 or -3 becomes
            // 1. A null CorrelationId takes the session id.
            publishedEvent = engineeringEvent with
            {
                ActionId = resolvedActionId,
                EventSemanticKey = resolvedEventSemanticKey,
                EngineId = string.IsNullOrWhiteSpace(engineeringEvent.EngineId) ? defaultIdentity.EngineId : engineeringEvent.EngineId,
                EngineName = string.IsNullOrWhiteSpace(engineeringEvent.EngineName) ? defaultIdentity.EngineName : engineeringEvent.EngineName,
                ModuleId = string.IsNullOrWhiteSpace(engineeringEvent.ModuleId) ? defaultIdentity.ModuleId : engineeringEvent.ModuleId,
                Module = string.IsNullOrWhiteSpace(engineeringEvent.Module) ? defaultIdentity.ModuleName : engineeringEvent.Module,
                Action = resolvedAction,
                Evidence = resolvedEvidence,
                SequenceNumber = sequenceNumber,
                SessionId = session.SessionId,
                CorrelationId = engineeringEvent.CorrelationId ?? session.SessionId,
                MissionId = string.IsNullOrWhiteSpace(engineeringEvent.MissionId)
                    ? (string.IsNullOrWhiteSpace(SystoryExecutionContext.MissionId)
                        ? $"EVBEDEX-STARTUP-{session.SessionId:N}"
                        : SystoryExecutionContext.MissionId)
                    : engineeringEvent.MissionId,
                BootNumber = engineeringEvent.BootNumber > 0
                    ? engineeringEvent.BootNumber
                    : SystoryExecutionContext.BootNumber,
                AttemptNumber = Math.Max(1, engineeringEvent.AttemptNumber),
                OccurredAtUtc = occurredAtUtc,
                OccurredAtLocal = occurredAtLocal,
                OccurredAtMonotonicTimestamp = monotonicTimestamp,
                MonotonicClockFrequency = monotonicFrequency,
                TimestampUtc = occurredAtUtc.UtcDateTime
            };

            // Copying the list lets callbacks subscribe or unsubscribe during delivery without
            // disturbing this loop. Those changes take effect from the next Publish.
            subscribersSnapshot = _subscribers.ToArray();
        }

        // Delivery runs synchronously on the publisher's thread, in subscription order, so Publish
        // returns only after every callback has finished. A thrown exception never reaches the
        // publisher.
        foreach (var subscriber in subscribersSnapshot)
        {
            try
            {
                subscriber(publishedEvent);
            }
            catch (Exception)
            {
                // Spine isolation.
                // One bad consumer must never prevent delivery to the rest of the architecture.
            }
        }
    }
}
