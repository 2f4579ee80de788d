/*
 * Maps human-readable checkpoint labels to numbered provisioning step identities. Resolve looks a
 * label up in a case-insensitive table, in which several labels share one number, for example 160,
 * 170, 180 and 240. Labels not in the table fall back to a LEGACY identity. Resolve then requires
 * a route for every phase except PRE and the route boundary itself. Finally it builds the identity
 * from the parsed number, the display name, the phase and the route's string form.
 */
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// Canonical Provisioning Manager 3.0 identities.
///
/// The historical boundary labels remain first-class aliases so current
/// orchestration code, tests, and persisted evidence can migrate without
/// changing the durable human-readable boundary values.
/// </summary>
public static class ProvisioningMissionCatalog
{
    /// <summary>
    /// In each tuple, N is the zero-padded number that Resolve parses, Name is the display name,
    /// and P is the phase label used by the route check. Keys are compared ignoring case, so "Route
    /// Boundary" matches the route boundary entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string N, string Name, string P)> Boundaries =
        new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Only the PRE entries, 010 through 050, can be resolved without a route.
            ["telemetry validation"] = ("010", "Validate live telemetry", "PRE"),
            ["pre-provision restart requirement"] =
                ("019", "Adjudicate pre-provision restart requirement", "PRE"),
            ["pre-provision reboot boundary"] =
                ("020", "Authorize controlled pre-provision restart", "PRE"),
            ["post-restart pre-provision verification"] =
                ("021", "Verify post-restart pre-provision boundary", "PRE"),
            ["full Tune-Up"] = ("030", "Complete pre-provision Tune-Up", "PRE"),
            ["safety checkpoint creation"] = ("040", "Verify CEDE safety checkpoint", "PRE"),
            ["Microsoft media acquisition"] = ("050", "Acquire Microsoft media tool", "PRE"),
            ["route boundary"] = ("100", "Select verified provisioning route", "ROUTE"),
            ["mounted ISO reconciliation"] = ("110", "Reconcile mounted ISO state", "SETUP"),
            ["MCT license acceptance"] = ("120", "Accept Microsoft media license", "MCT"),
            ["MCT language and edition"] = ("130", "Confirm language and edition", "MCT"),
            ["MCT media selection"] = ("140", "Select ISO media output", "MCT"),
            ["MCT ISO destination"] = ("150", "Assign managed ISO destination", "MCT"),
            ["MCT ISO verification"] = ("160", "Verify completed Windows ISO", "MEDIA"),
            ["ISO verification complete"] = ("160", "Verify completed Windows ISO", "MEDIA"),
            ["Windows Setup launch"] = ("170", "Launch Windows Setup", "SETUP"),
            ["Windows Setup launch boundary"] = ("170", "Launch Windows Setup", "SETUP"),
            ["Windows Setup ownership"] = ("180", "Acquire Windows Setup session", "SETUP"),
            ["Windows Setup page"] = ("180", "Acquire Windows Setup session", "SETUP"),
            ["Windows Setup page transition"] = ("180", "Acquire Windows Setup session", "SETUP"),
            ["Ready to Install"] = ("240", "Verify Ready to Install boundary", "SETUP"),
            ["final Ready to Install boundary"] = ("240", "Verify Ready to Install boundary", "SETUP"),
            ["pre-install network isolation"] =
                ("250", "Establish verified pre-install network isolation", "SETUP"),
            ["final Windows installation"] = ("260", "Commit verified Windows installation", "SETUP"),
            ["Path A recovery"] = ("290", "Persist Path A failure and stage recovery", "RECOVERY")
        };

    public static EvbedexMissionStepIdentity Resolve(
        string checkpoint,
        ProvisioningRoute? route = null)
    {
        if (!Boundaries.TryGetValue(checkpoint, out var id))
        {
            // An unknown label becomes number 900 with the label itself as its name. Because
            // LEGACY is not PRE, an unknown label resolved with a null route throws.
            id = ("900", checkpoint, "LEGACY");
        }

        // The route boundary, number 100 in phase ROUTE, is the only non-PRE entry exempt from the
        // route requirement.
        bool routeBoundary = string.Equals(
            checkpoint,
            "route boundary",
            StringComparison.OrdinalIgnoreCase);

        // PR-0100 is the Route boundary in the canonical map.  It is therefore
        // the last step that may emit a route-null checkpoint.  Every later,
        // non-foundation boundary requires a persisted route selection; this
        // prevents the shared journal route binding from mislabelling a
        // Safety Mode continuation as the Standard path.
        if (id.P is not "PRE" && !routeBoundary && route is null)
        {
            // For example, "Microsoft media acquisition" (PRE) resolves with a null route, but
            // "mounted ISO reconciliation" (SETUP) throws here.
            throw new InvalidOperationException(
                "Provisioning route must be established before checkpoint " +
                $"'{checkpoint}' can be resolved.");
        }

        // N is parsed with the invariant culture, so "010" becomes 10 and an alias such as
        // "Windows Setup page" yields the same number, 180, as "Windows Setup ownership". The
        // route string is null for steps resolved without a route.
        return new EvbedexMissionStepIdentity(
            EvbedexMissionStepId.Provisioning(
                int.Parse(
                    id.N,
                    System.Globalization.CultureInfo.InvariantCulture)),
            id.Name,
            id.P,
            route?.ToString());
    }
}
