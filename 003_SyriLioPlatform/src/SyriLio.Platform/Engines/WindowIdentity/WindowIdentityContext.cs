namespace SyriLio.Platform.Engines.WindowIdentity;

/// <summary>
/// Canonical semantic identity supplied by Workflow Engine and independently
/// observed by the Window Identity Engine. This carries meaning, never pixels:
/// WIE owns every placement decision derived from it.
/// </summary>
public sealed record WindowIdentityContext(
    string Mission,
    string Route,
    string Step,
    string Engine,
    WindowProcessFamily ProcessFamily,
    string SemanticStage = "");
