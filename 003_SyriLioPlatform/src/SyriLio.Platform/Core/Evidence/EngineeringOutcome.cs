/// <summary>
/// Twelve outcome states. Unknown is zero and hence the default value.
/// </summary>
public enum EngineeringOutcome
{
    Unknown,
    Started,
    InProgress,
    Completed,
    Verified,
    Failed,
    Skipped,
    Cancelled,
    Degraded,
    Unavailable,
    Blocked,
    ActionRequired,
}
