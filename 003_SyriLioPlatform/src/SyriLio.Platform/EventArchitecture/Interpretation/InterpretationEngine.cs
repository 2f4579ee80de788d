/*
 * Turns one EngineeringEvent into three text views, Owner, Engineering and Matrix, bundled in an
 * InterpretationResult. Interpret checks for null, then calls three static builders that only read
 * the event, so their order does not matter and the engine keeps no state between calls.
 */
using System;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.EventArchitecture.Interpretation
{
    /// <summary>
    /// Transforms typed EngineeringEvent contracts into multiple narrative views
    /// intended for different audiences across the platform.
    /// 
    /// Platform-wide interpretation layer.
    /// 
    /// Not specific to provisioning or closeout phases.
    /// </summary>
    public sealed class InterpretationEngine
    {
        /// <summary>
        /// Throws ArgumentNullException on a null event; each successful call builds a new result.
        /// </summary>
        public InterpretationResult Interpret(EngineeringEvent engineeringEvent)
        {
            if (engineeringEvent is null)
            {
                throw new ArgumentNullException(nameof(engineeringEvent));
            }

            return new InterpretationResult
            {
                Owner = BuildOwnerNarrative(engineeringEvent),
                Engineering = BuildEngineeringNarrative(engineeringEvent),
                Matrix = BuildMatrixNarrative(engineeringEvent)
            };
        }

        private static string BuildOwnerNarrative(EngineeringEvent engineeringEvent)
        {
            // The owner view passes OwnerNarrative through unchanged.
            return engineeringEvent.OwnerNarrative;
        }

        private static string BuildEngineeringNarrative(EngineeringEvent engineeringEvent)
        {
            // Uses the event's ActionId as stored, not the catalog's resolved id; an empty id
            // gives a header such as " · Start".
            var output = $"{engineeringEvent.ActionId} · {engineeringEvent.Action}";
            if (!string.IsNullOrWhiteSpace(engineeringEvent.Target))
            {
                output += $"\nTarget: {engineeringEvent.Target}";
            }

            // Lifecycle and Outcome print as their enum member names in upper case. This line is
            // always present, unlike the optional Target and narrative lines.
            output += $"\nState: {engineeringEvent.Lifecycle.ToString().ToUpperInvariant()} · Outcome: {engineeringEvent.Outcome.ToString().ToUpperInvariant()}";
            if (!string.IsNullOrWhiteSpace(engineeringEvent.EngineeringNarrative))
            {
                output += $"\n{engineeringEvent.EngineeringNarrative}";
            }

            return output;
        }

        private static string BuildMatrixNarrative(EngineeringEvent engineeringEvent)
        {
            // The header lines always appear; a blank Target prints as an em dash so the layout
            // stays fixed.
            var output =
                $"ACTION {engineeringEvent.ActionId}  {engineeringEvent.Action}\n" +
                $"TARGET {(string.IsNullOrWhiteSpace(engineeringEvent.Target) ? "—" : engineeringEvent.Target)}\n" +
                $"LIFECYCLE {engineeringEvent.Lifecycle.ToString().ToUpperInvariant()}  OUTCOME {engineeringEvent.Outcome.ToString().ToUpperInvariant()}";
            if (!string.IsNullOrWhiteSpace(engineeringEvent.MatrixNarrative))
            {
                output += $"\n{engineeringEvent.MatrixNarrative}";
            }

            return output;
        }
    }
}
