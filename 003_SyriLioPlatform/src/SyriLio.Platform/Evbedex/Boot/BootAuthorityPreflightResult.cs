/*
 * Carries the authority facts gathered before reconciliation: elevation, continuity load outcome,
 * mission identity, bookmark and startup resume task, each with detail text. From these it derives
 * one combined reconciliation eligibility and a one-line summary. The evaluator reads the
 * elevation, conflict, bookmark and resume-task values, plus that eligibility, to pick its
 * disposition.
 */
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Authority facts established before EVBEDEX begins its existing no-write reconciliation.
/// </summary>
public sealed record BootAuthorityPreflightResult(
    bool ProcessTokenElevated,
    EvbedexOperationalStateLoadDisposition ContinuityDisposition,
    bool ContinuityAuthorityUsable,
    string ContinuityDetail,
    BootMissionIdentityDisposition MissionIdentityDisposition,
    string MissionIdentityDetail,
    string AdjudicatedMissionId,
    BootBookmarkDisposition BookmarkDisposition,
    string BookmarkDetail,
    bool StartupResumeTaskVerified,
    string StartupResumeTaskDetail)
{
    /// <summary>
    /// True only when the process is elevated, continuity is usable, mission identity is not
    /// Conflict, and the bookmark is Verified or NotRequired; a Missing or Conflict bookmark makes
    /// it false. Resume-task verification plays no part in it.
    /// </summary>
    public bool ReconciliationEligible =>
        ProcessTokenElevated &&
        ContinuityAuthorityUsable &&
        MissionIdentityDisposition != BootMissionIdentityDisposition.Conflict &&
        BookmarkDisposition is
            BootBookmarkDisposition.Verified or
            BootBookmarkDisposition.NotRequired;

    /// <summary>
    /// Reports dispositions and flags only; the detail strings and the adjudicated mission id are
    /// left out.
    /// </summary>
    public string Summary =>
        $"Elevated={ProcessTokenElevated}; " +
        $"Continuity={ContinuityDisposition}/{ContinuityAuthorityUsable}; " +
        $"MissionIdentity={MissionIdentityDisposition}; " +
        $"Bookmark={BookmarkDisposition}; " +
        $"ResumeTaskVerified={StartupResumeTaskVerified}";

    /// <summary>
    /// Placeholder that is not elevated and has unusable continuity, so ReconciliationEligible is
    /// false. Because identity is None and the bookmark is NotRequired, it raises no conflict, and
    /// the evaluator stops at the elevation gate with Failed unless the machine assessment itself
    /// reports conflicting evidence.
    /// </summary>
    public static BootAuthorityPreflightResult NotEvaluated() =>
        new(
            ProcessTokenElevated: false,
            ContinuityDisposition: EvbedexOperationalStateLoadDisposition.Unknown,
            ContinuityAuthorityUsable: false,
            ContinuityDetail: "Boot authority preflight has not been evaluated.",
            MissionIdentityDisposition: BootMissionIdentityDisposition.None,
            MissionIdentityDetail: "Mission identity has not been evaluated.",
            AdjudicatedMissionId: string.Empty,
            BookmarkDisposition: BootBookmarkDisposition.NotRequired,
            BookmarkDetail: "Bookmark requirement has not been evaluated.",
            StartupResumeTaskVerified: false,
            StartupResumeTaskDetail: "Startup resume task has not been evaluated.");
}
