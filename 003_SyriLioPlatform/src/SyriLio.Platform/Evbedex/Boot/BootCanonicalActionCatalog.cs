namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Local non-UI catalog for canonical Boot action identifiers.
/// It preserves canonical verb/object names and does not depend on cockpit UI payloads.
/// </summary>
public static class BootCanonicalActionCatalog
{
	public static IReadOnlyDictionary<string, string> All => Actions;

	/// <summary>
	/// Keys match case-insensitively, so "bt-0050" resolves to the same action.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> Actions =
		new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["BT-0050"] = "Verify cockpit first paint",
			["BT-0200"] = "Establish drive awareness",
			["BT-0300"] = "Discover startup instrumentation",
			["BT-0410"] = "Adjudicate telemetry readiness",
			["BT-0510"] = "Establish Hardware Truth",
			["BT-0610"] = "Adjudicate mission readiness"
		};

	public static bool IsCanonicalActionId(string actionId) =>
		!string.IsNullOrWhiteSpace(actionId) && Actions.ContainsKey(actionId);

	/// <summary>
	/// A blank or unknown id gives an empty name instead of throwing.
	/// </summary>
	public static string ResolveName(string actionId)
	{
		if (string.IsNullOrWhiteSpace(actionId))
			return string.Empty;

		return Actions.TryGetValue(actionId, out var actionName)
			? actionName
			: string.Empty;
	}
}
