/// <summary>
/// Fourteen engineering categories. General is zero, so unset values default to General.
/// </summary>
public enum EngineeringCategory
{
    General,
    Discovery,
    Telemetry,
    Recovery,
    Compatibility,
    Media,
    Provisioning,
    Driver,
    Verification,
    Workflow,
    Performance,
    Security,
    Operation,
    CleanupCommit,
}
