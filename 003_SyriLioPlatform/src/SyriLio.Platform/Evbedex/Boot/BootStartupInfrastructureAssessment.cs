/*
 * An immutable record of startup infrastructure evidence, with a readiness verdict and a text
 * summary. NotEvaluated builds the all-false starting state. Verified records the checks once they
 * have completed, and only the runtime root value can still fail there. HardInfrastructureReady
 * and Summary are computed from the stored fields on every read.
 */
namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Physical startup infrastructure evidence, produced before named Boot admission.
/// </summary>
public sealed record BootStartupInfrastructureAssessment(
    bool RuntimeRootsVerified,
    bool ProtectedTopologyAccepted,
    bool SystoryInitialized,
    bool SessionStateInitialized,
    bool OperationalStateInitialized,
    bool MissionLedgerMemoryInitialized,
    bool ResidentHostAttached,
    bool ResumeTaskObservationCompleted,
    bool StartupResumeTaskVerified,
    int PhysicalBootNumber,
    string MissionId,
    string MissionStatus,
    string CurrentOwnerActionId,
    string NextLegalSuccessorActionId,
    string RuntimeRoot,
    string Detail)
{
    /// <summary>
    /// Eight flags must all be true and the boot number must be positive. StartupResumeTaskVerified
    /// is left out, so an unverified resume task can still count as ready. Verified with
    /// physicalBootNumber 0 yields false.
    /// </summary>
    public bool HardInfrastructureReady =>
        RuntimeRootsVerified &&
        ProtectedTopologyAccepted &&
        SystoryInitialized &&
        SessionStateInitialized &&
        OperationalStateInitialized &&
        MissionLedgerMemoryInitialized &&
        ResidentHostAttached &&
        ResumeTaskObservationCompleted &&
        PhysicalBootNumber > 0;

    public string Summary =>
        $"InfrastructureReady={HardInfrastructureReady}; Boot={PhysicalBootNumber}; " +
        $"Mission='{Display(MissionId)}'; Current='{Display(CurrentOwnerActionId)}'; " +
        $"Next='{Display(NextLegalSuccessorActionId)}'; ResumeTaskVerified={StartupResumeTaskVerified}";

    /// <summary>
    /// Every flag is false and the boot number is 0, so HardInfrastructureReady is false.
    /// </summary>
    public static BootStartupInfrastructureAssessment NotEvaluated() =>
        new(
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            0,
            string.Empty,
            "NotEvaluated",
            string.Empty,
            string.Empty,
            string.Empty,
            "Pre-BT startup infrastructure has not been adjudicated.");

    /// <summary>
    /// Six flags are always set to true. RuntimeRootsVerified depends on runtimeRoot, so a
    /// runtimeRoot of "  " makes both it and readiness false. Identifiers are trimmed and null
    /// becomes empty, while missionStatus and runtimeRoot are kept untrimmed.
    /// </summary>
    public static BootStartupInfrastructureAssessment Verified(
        int physicalBootNumber,
        string missionId,
        string missionStatus,
        string currentOwnerActionId,
        string nextLegalSuccessorActionId,
        string runtimeRoot,
        bool startupResumeTaskVerified,
        string startupResumeTaskDetail) =>
        new(
            RuntimeRootsVerified: !string.IsNullOrWhiteSpace(runtimeRoot),
            ProtectedTopologyAccepted: true,
            SystoryInitialized: true,
            SessionStateInitialized: true,
            OperationalStateInitialized: true,
            MissionLedgerMemoryInitialized: true,
            ResidentHostAttached: true,
            ResumeTaskObservationCompleted: true,
            StartupResumeTaskVerified: startupResumeTaskVerified,
            PhysicalBootNumber: physicalBootNumber,
            MissionId: Normalize(missionId),
            MissionStatus: missionStatus ?? string.Empty,
            CurrentOwnerActionId: Normalize(currentOwnerActionId),
            NextLegalSuccessorActionId: Normalize(nextLegalSuccessorActionId),
            RuntimeRoot: runtimeRoot ?? string.Empty,
            Detail: "Runtime roots/write access, protected topology acceptance, SYSTORY, Session State, " +
                    "Operational State/physical BootNumber, Mission Ledger/Memory, startup-resume observation, and resident-host attachment completed before named Boot admission. " +
                    $"ResumeTask: {startupResumeTaskDetail}");

    /// <summary>
    /// Null becomes empty and other values are trimmed, so " M1 " becomes "M1".
    /// </summary>
    private static string Normalize(string value) => value?.Trim() ?? string.Empty;
    private static string Display(string value) => string.IsNullOrWhiteSpace(value) ? "<none>" : value;
}
