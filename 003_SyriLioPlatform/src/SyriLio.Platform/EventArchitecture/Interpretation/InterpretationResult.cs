namespace SyriLio.Platform.EventArchitecture.Interpretation
{
    /// <summary>
    /// Narrative outputs generated from a single typed engineering event.
    ///
    /// Keeping these views inside a dedicated interpretation contract preserves a
    /// clean separation between observation (EngineeringEvent) and explanation.
    /// </summary>
    public sealed class InterpretationResult
    {
        /// <summary>
        /// Human-facing workflow narrative.
        /// </summary>
        public string Owner { get; init; } = string.Empty;

        /// <summary>
        /// Technical engineering narrative.
        /// </summary>
        public string Engineering { get; init; } = string.Empty;

        /// <summary>
        /// Matrix-style structured observation stream.
        /// </summary>
        public string Matrix { get; init; } = string.Empty;
    }
}
