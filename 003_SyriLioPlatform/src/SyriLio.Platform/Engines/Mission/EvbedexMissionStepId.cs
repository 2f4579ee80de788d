/*
 * Converts provisioning step identifiers to the canonical PR-nnnn form. It accepts either an id
 * that is already canonical or a legacy PRE, ROUTE, A, B or POST id with a three-digit number.
 * When no route is known yet, it fills one in from an A or B prefix.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyriLio.Platform.Engines.Mission;

public static partial class EvbedexMissionStepId
{
    public const string ProvisioningPrefix = "PR";

    [GeneratedRegex("^PR-[0-9]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex CanonicalProvisioningRegex();

    [GeneratedRegex("^(?<prefix>PRE|ROUTE|A|B|POST)-(?<number>[0-9]{3})$", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyProvisioningRegex();

    /// <summary>
    /// Legacy numbers are scaled by ten, so 12 becomes PR-0120, leaving room between old steps.
    /// </summary>
    public static string Provisioning(int legacyNumber) => $"{ProvisioningPrefix}-{legacyNumber * 10:0000}";

    public static bool TryCanonicalizeProvisioning(
        string? stepId,
        string? existingRouteId,
        out string? canonicalStepId,
        out string? canonicalRouteId)
    {
        canonicalStepId = stepId;
        canonicalRouteId = existingRouteId;

        if (string.IsNullOrWhiteSpace(stepId))
        {
            return false;
        }

        var normalized = stepId.Trim().ToUpperInvariant();
        if (CanonicalProvisioningRegex().IsMatch(normalized))
        {
            canonicalStepId = normalized;
            // Returns true only when trimming or upper-casing changed the id, for example "
            // pr-0120" gives PR-0120 and true.
            return !string.Equals(stepId, normalized, StringComparison.Ordinal);
        }

        var match = LegacyProvisioningRegex().Match(normalized);
        if (!match.Success || !int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var legacyNumber))
        {
            return false;
        }

        var prefix = match.Groups["prefix"].Value;
        // An existing route is kept as it is, and prefixes other than A and B leave an empty route
        // empty.
        if (string.IsNullOrWhiteSpace(canonicalRouteId))
        {
            canonicalRouteId = prefix switch
            {
                "A" => SyriLio.Platform.Evbedex.Continuity.ProvisioningRoute.PathAStandard.ToString(),
                "B" => SyriLio.Platform.Evbedex.Continuity.ProvisioningRoute.PathBLegacyCompatibility.ToString(),
                _ => canonicalRouteId
            };
        }

        // POST steps are offset by 9000 without scaling, so POST-005 becomes PR-9005 and sorts
        // after every scaled step.
        canonicalStepId = prefix == "POST"
            ? $"{ProvisioningPrefix}-{9000 + legacyNumber:0000}"
            : Provisioning(legacyNumber);
        return true;
    }
}
