/*
 * Times an engineering action in two steps. EngineeringEventClock.Start captures a UTC wall-clock
 * instant together with a Stopwatch timestamp and frequency. Complete takes that start value,
 * reads both clocks again, checks that the interval is valid and builds an envelope. ApplyTo
 * copies the envelope's timing fields onto an event through a with-expression and leaves every
 * other field as it was.
 */
using System;
using System.Diagnostics;

namespace SyriLio.Platform.EventArchitecture.Events;

/// <summary>
/// Immutable, serializable chronometry for a started or completed Evbedex engineering action.
/// DateTimeOffset values carry the UTC instant;
/// monotonic timestamp and frequency provide duration without wall-clock drift.
/// </summary>
public readonly record struct EngineeringEventTemporalStart(
    DateTimeOffset StartedAtUtc,
    long StartedAtMonotonicTimestamp,
    long MonotonicClockFrequency);

/// <summary>
/// Duration comes from monotonic ticks, not from wall-clock subtraction, so CompletedAtUtc minus
/// StartedAtUtc can differ from Duration if the system clock is adjusted mid-interval.
/// </summary>
public readonly record struct EngineeringEventTemporalEnvelope(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long StartedAtMonotonicTimestamp,
    long CompletedAtMonotonicTimestamp,
    long MonotonicElapsedTicks,
    long MonotonicClockFrequency,
    TimeSpan Duration)
{
    /// <summary>Applies the runtime chronometry envelope to the immutable semantic event without changing its machine identity.</summary>
    public EngineeringEvent ApplyTo(EngineeringEvent engineeringEvent)
    {
        ArgumentNullException.ThrowIfNull(engineeringEvent);
        return engineeringEvent with
        {
            StartedAtUtc = StartedAtUtc,
            CompletedAtUtc = CompletedAtUtc,
            StartedAtMonotonicTimestamp = StartedAtMonotonicTimestamp,
            CompletedAtMonotonicTimestamp = CompletedAtMonotonicTimestamp,
            MonotonicElapsedTicks = MonotonicElapsedTicks,
            MonotonicClockFrequency = MonotonicClockFrequency,
            Duration = Duration
        };
    }
}

/// <summary>Centralized runtime chronometry. Serializable event records stay deterministic and clock-free.</summary>
public static class EngineeringEventClock
{
    public static EngineeringEventTemporalStart Start()
    {
        var startedAtUtc = DateTimeOffset.UtcNow;
        var startedAtMonotonicTimestamp = Stopwatch.GetTimestamp();
        return new EngineeringEventTemporalStart(startedAtUtc, startedAtMonotonicTimestamp, Stopwatch.Frequency);
    }

    public static EngineeringEventTemporalEnvelope Complete(EngineeringEventTemporalStart start)
    {
        // Start reads UTC and then the monotonic clock; Complete reads them in the reverse order.
        // The monotonic interval therefore sits inside the two wall-clock reads.
        var completedAtMonotonicTimestamp = Stopwatch.GetTimestamp();
        var completedAtUtc = DateTimeOffset.UtcNow;
        // A default start value that never came from Start has frequency 0 and is rejected here.
        if (start.MonotonicClockFrequency <= 0)
            throw new InvalidOperationException("A monotonic timing interval cannot complete without a valid clock frequency.");
        if (start.MonotonicClockFrequency != Stopwatch.Frequency)
            throw new InvalidOperationException("The monotonic clock frequency changed during the timing interval.");

        // These are Stopwatch ticks, not TimeSpan ticks, so they must be divided by the frequency.
        // Example: frequency 10,000,000, start 5,000,000 and completion 7,500,000 give 2,500,000
        // elapsed ticks, which is 0.25 s.
        var elapsedTicks = completedAtMonotonicTimestamp - start.StartedAtMonotonicTimestamp;
        if (elapsedTicks < 0)
            throw new InvalidOperationException("The monotonic clock moved backwards during the timing interval.");

        // GetElapsedTime converts with the current Stopwatch.Frequency, which the check above has
        // just confirmed equals the frequency captured at start.
        var duration = Stopwatch.GetElapsedTime(start.StartedAtMonotonicTimestamp, completedAtMonotonicTimestamp);
        return new EngineeringEventTemporalEnvelope(
            start.StartedAtUtc,
            completedAtUtc,
            start.StartedAtMonotonicTimestamp,
            completedAtMonotonicTimestamp,
            elapsedTicks,
            start.MonotonicClockFrequency,
            duration);
    }
}
