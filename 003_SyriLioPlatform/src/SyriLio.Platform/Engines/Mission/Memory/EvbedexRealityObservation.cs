namespace SyriLio.Platform.Engines.Mission.Memory;

/// <summary>
/// Bounded evidence from viewpoint #1 only. No viewpoint may refine meaning without passing the mission invariants.
/// </summary>
public sealed record EvbedexRealityObservation
{
    public required string ObservedState { get; init; }

    public string WindowOrPageSignature { get; init; } = string.Empty;

    public string ProcessIdentity { get; init; } = string.Empty;

    public DateTimeOffset ObservedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Leaves the window signature and process identity empty. The signature treats empty the same
    /// as null or whitespace.
    /// </summary>
    public static EvbedexRealityObservation State(string observedState) => new()
    {
        ObservedState = observedState
    };
}
