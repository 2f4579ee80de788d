/*
 * Records carrying one provider's observation result and the lists of added, removed and changed
 * entries between two hardware inventories.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Models;

public sealed record ProviderObservation(
    string Provider,
    bool Success,
    TimeSpan Duration,
    double Confidence,
    string Summary,
    IReadOnlyDictionary<string, string> Facts,
    string? Error = null);

public sealed record HardwareDelta(DateTime ComparedAtUtc, IReadOnlyList<string> Added, IReadOnlyList<string> Removed, IReadOnlyList<string> Changed)
{
    /// <summary>
    /// True when any one of the three lists has at least one entry.
    /// </summary>
    public bool HasChanges => Added.Count > 0 || Removed.Count > 0 || Changed.Count > 0;
    /// <summary>
    /// Holds three empty lists, so HasChanges is false.
    /// </summary>
    public static HardwareDelta Initial(DateTime atUtc) => new(atUtc, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
}
