/// <summary>
/// Severity values run from zero to five, so Verified sits numerically between Information and
/// Warning.
/// </summary>
public enum EngineeringSeverity
{
    Trace,
    Information,
    Verified,
    Warning,
    Error,
    Critical,
}
