/*
 * Inspects durable Operational State, a Mission Engine snapshot and the process token without
 * changing any of them, and folds what it finds into one BootAuthorityPreflightResult. Evaluate
 * trims both mission ids and blanks any id that no longer counts as active. It then compares the
 * two case-insensitively to choose None, Consistent or Conflict, and only a Consistent pair yields
 * an adjudicated mission id. EvaluateBookmark uses the effective Operational State id to decide
 * whether a Mission Evidence Bookmark is needed and, when one is recorded, asks the shared
 * rehydrator to verify it.
 */
using System.Security.Principal;
using SyriLio.Platform.CanonicalArchitecture.Evidence;
using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Non-mutating Authority, Mission, and Bookmark inspection.
/// This admits no contract; it supplies consistently normalized preflight evidence for the existing
/// Operational State, Mission Engine, and exact-bookmark authorities.
/// </summary>
public sealed class BootAuthorityPreflight
{
	/// <summary>
	/// One rehydrator per preflight instance, reused by every bookmark check that has both a
	/// mission id and a bookmark id.
	/// </summary>
	private readonly MissionEvidenceBookmarkRehydrator _rehydrator = new();

	/// <summary>
	/// Store and snapshot must be non-null or ArgumentNullException is thrown before any
	/// inspection; a null startupResumeTaskDetail is stored as an empty string.
	/// </summary>
	public BootAuthorityPreflightResult Evaluate(
		EvbedexOperationalStateStore operationalStateStore,
		EvbedexMissionSnapshot missionSnapshot,
		bool startupResumeTaskVerified,
		string startupResumeTaskDetail)
	{
		ArgumentNullException.ThrowIfNull(operationalStateStore);
		ArgumentNullException.ThrowIfNull(missionSnapshot);

		var isElevated = IsCurrentProcessElevated();
		var state = operationalStateStore.State;
		// Only a quarantined corrupt load makes continuity unusable; every other load disposition
		// starts out usable.
		var operationalStateConflict = operationalStateStore.LoadDisposition is
			EvbedexOperationalStateLoadDisposition.CorruptQuarantined;
		var operationalStateDetail = operationalStateStore.LoadDetail;

		// Normalize turns null into empty and trims, so ' M1 ' and 'M1' compare equal and an
		// absent id has length zero.
		var operationalMissionId = Normalize(state.ActiveMissionId);
		var engineMissionId = Normalize(missionSnapshot.MissionId);
		var engineProvisioningMissionSealed =
			state.ProvisioningCheckpoint == ProvisioningCheckpoint.PostProvisionFinalizationComplete &&
			missionSnapshot.Status == EvbedexMissionStatus.Completed &&
			operationalMissionId.Length > 0 &&
			string.Equals(operationalMissionId, engineMissionId, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(missionSnapshot.LastCompletedStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
			string.Equals(missionSnapshot.LastTerminalStepId, PostProvisionMissionCatalog.MvpFinalization.StepId, StringComparison.OrdinalIgnoreCase) &&
			missionSnapshot.LastTerminalStepStatus is EvbedexStepStatus.Completed or EvbedexStepStatus.Skipped;

		// A MissionComplete checkpoint means the provisioning mission is sealed, so its id is not
		// treated as active; this also steers EvaluateBookmark onto its sealed NotRequired path.
		var effectiveOperationalMissionId = state.ProvisioningCheckpoint ==
			ProvisioningCheckpoint.MissionComplete
				? string.Empty
				: operationalMissionId;

		var effectiveEngineMissionId = missionSnapshot.Status is EvbedexMissionStatus.Failed
			? (engineProvisioningMissionSealed ? engineMissionId : string.Empty)
			: engineMissionId;

		BootMissionIdentityDisposition missionDisposition;
		string missionDetail;
		// Example: Operational 'M1' and engine 'm1' match ignoring case and give Consistent;
		// Operational empty with engine 'M2' falls through to Conflict, because agreement needs a
		// non-empty Operational State id.
		if (effectiveOperationalMissionId.Length == 0 && effectiveEngineMissionId.Length == 0)
		{
			missionDisposition = BootMissionIdentityDisposition.None;
			missionDetail = "No durable mission identity is present in Operational State or Mission Engine state.";
		}
		else if (effectiveOperationalMissionId.Length > 0 &&
			string.Equals(effectiveOperationalMissionId, effectiveEngineMissionId, StringComparison.OrdinalIgnoreCase))
		{
			missionDisposition = BootMissionIdentityDisposition.Consistent;
			missionDetail = $"Operational State and Mission Engine agree on mission {effectiveOperationalMissionId}.";
		}
		else
		{
			missionDisposition = BootMissionIdentityDisposition.Conflict;
			missionDetail =
				$"Mission identity conflict: OperationalState='{Display(effectiveOperationalMissionId)}'; " +
				$"MissionEngine='{Display(effectiveEngineMissionId)}'.";
		}

		// A freshly created Operational State alongside a surviving engine id leaves continuity
		// usable but appends a note to its detail, so the mismatch is reported.
		if (operationalStateStore.LoadDisposition == EvbedexOperationalStateLoadDisposition.CreatedFromMissing &&
			effectiveEngineMissionId.Length > 0)
		{
			operationalStateConflict = false;
			operationalStateDetail +=
				" A Mission Engine identity survived while Operational State was missing; explicit reconciliation is required.";
		}

		// Downstream checks get a mission id only when both authorities agree; None and Conflict
		// both give an empty string.
		var adjudicatedMissionId = missionDisposition == BootMissionIdentityDisposition.Consistent
			? effectiveOperationalMissionId
			: string.Empty;

		var (bookmarkDisposition, bookmarkDetail) = EvaluateBookmark(state, effectiveOperationalMissionId);

		return new BootAuthorityPreflightResult(
			ProcessTokenElevated: isElevated,
			ContinuityDisposition: operationalStateStore.LoadDisposition,
			ContinuityAuthorityUsable: !operationalStateConflict,
			ContinuityDetail: operationalStateDetail,
			MissionIdentityDisposition: missionDisposition,
			MissionIdentityDetail: missionDetail,
			AdjudicatedMissionId: adjudicatedMissionId,
			BookmarkDisposition: bookmarkDisposition,
			BookmarkDetail: bookmarkDetail,
			StartupResumeTaskVerified: startupResumeTaskVerified,
			StartupResumeTaskDetail: startupResumeTaskDetail ?? string.Empty);
	}

	private (BootBookmarkDisposition Disposition, string Detail) EvaluateBookmark(
		EvbedexOperationalState state,
		string operationalMissionId)
	{
		var sealedCompleteProvisioning = state.ProvisioningCheckpoint == ProvisioningCheckpoint.MissionComplete;
		// A bookmark is required once the mission is not sealed and scan preparation was accepted,
		// an acceptance verdict id is recorded, or the checkpoint is at or past
		// CompatibilityConfigurationApplied, which relies on the enum's declared order.
		var bookmarkRequired =
			!sealedCompleteProvisioning &&
			(state.ScanPrepareAccepted ||
			 !string.IsNullOrWhiteSpace(state.ScanPrepareAcceptanceVerdictId) ||
			 state.ProvisioningCheckpoint >= ProvisioningCheckpoint.CompatibilityConfigurationApplied);

		// Without an active mission id a required bookmark has no owning mission and is reported
		// as Conflict; otherwise nothing is needed.
		if (operationalMissionId.Length == 0)
		{
			return bookmarkRequired
				? (
					BootBookmarkDisposition.Conflict,
					"An unfinished accepted predecessor boundary exists without an active Operational State mission identity.")
				: (
					BootBookmarkDisposition.NotRequired,
					sealedCompleteProvisioning
						? "The durable provisioning mission is sealed complete; no active successor requires predecessor bookmark rehydration."
						: "No active mission has an accepted predecessor bookmark requirement.");
		}

		// An active mission with no recorded bookmark id is Missing only once the required
		// boundary has been crossed.
		if (string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId))
		{
			return bookmarkRequired
				? (
					BootBookmarkDisposition.Missing,
					"The active mission has crossed a bookmark-required predecessor boundary, but no exact Mission Evidence Bookmark identity is recorded.")
				: (
					BootBookmarkDisposition.NotRequired,
					"The active mission has not yet crossed a predecessor boundary that requires a Mission Evidence Bookmark.");
		}

		var rehydration = _rehydrator.Rehydrate(
			operationalMissionId,
			state.MissionEvidenceBookmarkId);

		// Verified maps to Verified, a Missing rehydration disposition to Missing, and every other
		// failure to Conflict, keeping the rehydrator's detail text.
		return rehydration.Verified
			? (BootBookmarkDisposition.Verified, rehydration.Detail)
			: (
				rehydration.Disposition == MissionEvidenceRehydrationDisposition.Missing
					? BootBookmarkDisposition.Missing
					: BootBookmarkDisposition.Conflict,
				rehydration.Detail);
	}

	/// <summary>
	/// True only if the current Windows token is in the Administrator role, which under UAC means
	/// an elevated token; any failure to read the identity yields false.
	/// </summary>
	private static bool IsCurrentProcessElevated()
	{
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
		catch
		{
			return false;
		}
	}

	private static string Normalize(string value) => value?.Trim() ?? string.Empty;

	private static string Display(string value) => value.Length == 0 ? "<none>" : value;
}
