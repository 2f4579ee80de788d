/*
 * Builds a deterministic signature for an observed step by hashing the mission id, boot number,
 * step identity and observation fields, leaving out ObservedUtc so repeated identical observations
 * produce the same value.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyriLio.Platform.Engines.Mission.Memory;

/// <summary>
/// Deterministic reality admissible for journal-manifest correlation. Timestamps remain audit-only so identical
/// programmatic observation paths cannot accumulate duplicate observations after restart.
/// </summary>
public static class EvbedexRealitySignature
{
    public static string Create(
        string missionId,
        long bootNumber,
        EvbedexMissionStepIdentity step,
        EvbedexRealityObservation observation)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(observation);

        const string Separator = "\n";
        // Fields are joined in this fixed order, so reordering them or changing the separator
        // changes every signature produced.
        string material = string.Join(Separator,
            [
                Normalize(missionId),
                bootNumber.ToString(CultureInfo.InvariantCulture),
                Normalize(step.RouteId),
                Normalize(step.StepId),
                step.StepVersion.ToString(CultureInfo.InvariantCulture),
                Normalize(observation.ObservedState),
                Normalize(observation.WindowOrPageSignature),
                Normalize(observation.ProcessIdentity)
            ]);

        // The result is the SHA-256 of the UTF-8 text as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become "∅", so they match one another; for
    /// example " step\r\nA " becomes "STEP\nA".
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? "∅"
            : value.Trim().Replace("\r\n", "\n", StringComparison.Ordinal).ToUpperInvariant();
}
