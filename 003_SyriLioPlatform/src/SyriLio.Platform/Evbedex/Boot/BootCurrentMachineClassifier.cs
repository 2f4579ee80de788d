/*
 * Classifies the current machine for startup reconciliation and Boot admission by combining the
 * preflight's mission verdict, durable Operational State and live Windows identity evidence,
 * without changing any of them. Evaluate runs a fixed sequence of checks and returns on the first
 * match: unverified identity, mission conflict, sealed mission, active mission, unowned verified
 * lineage, then bare Windows 11 or Windows 10. Each outcome sets three eligibility flags. Only the
 * ordinary pre-provision Windows 10 outcome allows fresh continuity, and every
 * ConflictingEvidence, Uncertain or unproven Windows 11 outcome clears all three flags.
 */
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Evbedex.Boot;

/// <summary>
/// Result of current machine/provenance classification used before startup reconciliation
/// and Boot automatic admission.
/// </summary>
public sealed record BootCurrentMachineAssessment(
	BootMachineClassification Classification,
	CurrentWindowsIdentityEvidence WindowsIdentity,
	bool ReconciliationEligible,
	bool FreshContinuityEligible,
	bool BootAdmissionEligible,
	string Detail)
{
	/// <summary>
	/// Single-line rendering of the classification, identity source, product, build number and Boot
	/// admission flag.
	/// </summary>
	public string Summary =>
		$"Machine={Classification}; WindowsSource={WindowsIdentity.Source}; " +
		$"Product='{WindowsIdentity.ProductName}'; Build={WindowsIdentity.BuildNumber}; " +
		$"BootAdmission={BootAdmissionEligible}";

	/// <summary>
	/// Assessment for when classification has not run: every eligibility flag is false, the build
	/// number is 0 and the identity source is Unknown.
	/// </summary>
	public static BootCurrentMachineAssessment NotEvaluated() =>
		new(
			BootMachineClassification.NotEvaluated,
			new CurrentWindowsIdentityEvidence(
				string.Empty,
				0,
				string.Empty,
				CurrentWindowsIdentityEvidenceSource.Unknown,
				"Current Windows identity has not been observed."),
			ReconciliationEligible: false,
			FreshContinuityEligible: false,
			BootAdmissionEligible: false,
			Detail: "Current machine/provenance classification has not been evaluated.");
}

/// <summary>
/// Read-only, fail-closed classifier combining live Windows build evidence with durable
/// Operational State, verified Setup lineage, and SyriLio transition provenance.
/// It does not alter contracts or mission state.
/// </summary>
public static class BootCurrentMachineClassifier
{
	public static BootCurrentMachineAssessment Evaluate(
		BootAuthorityPreflightResult authorityPreflight,
		EvbedexOperationalState state,
		CurrentWindowsIdentityEvidence windowsIdentity)
	{
		ArgumentNullException.ThrowIfNull(authorityPreflight);
		ArgumentNullException.ThrowIfNull(state);
		ArgumentNullException.ThrowIfNull(windowsIdentity);

		// Identity that is not strongly verified short-circuits to Uncertain before any durable
		// state is consulted, with the identity's own detail appended.
		if (!windowsIdentity.StronglyVerified)
		{
			return Create(BootMachineClassification.Uncertain, windowsIdentity, false, false, false,
				"Live Windows identity is not strongly verified. " + windowsIdentity.Detail);
		}

		// A mission-identity Conflict from the preflight takes precedence over every state- or
		// build-based outcome below.
		if (authorityPreflight.MissionIdentityDisposition == BootMissionIdentityDisposition.Conflict)
		{
			return Create(BootMachineClassification.ConflictingEvidence, windowsIdentity, false, false, false,
				"Durable mission identity is conflicting. " + authorityPreflight.MissionIdentityDetail);
		}

		var sealedProvisioningComplete = state.ProvisioningCheckpoint == ProvisioningCheckpoint.MissionComplete;
		// The preflight fills this only for a Consistent identity and blanks it at
		// MissionComplete, so a sealed mission never counts as active here.
		var activeMissionIdentity = !string.IsNullOrWhiteSpace(authorityPreflight.AdjudicatedMissionId);
		var liveWindows11 = windowsIdentity.IsWindows11BuildFamily;
		var verifiedSetupLineage = state.Windows11ProvisioningVerified;
		// True once the checkpoint is at or past WindowsSetupCommitted in enum order, or once
		// either provisioning path has been attempted; it lets an active mission on Windows 11
		// proceed without verified Setup lineage.
		var mvpStateAdvanced =
			state.ProvisioningCheckpoint >= ProvisioningCheckpoint.WindowsSetupCommitted ||
			state.PathAStatus != ProvisioningRouteStatus.NotAttempted ||
			state.PathBStatus != ProvisioningRouteStatus.NotAttempted;

		// A sealed mission needs both live Windows 11 and verified lineage; if either is missing
		// the result is ConflictingEvidence.
		if (sealedProvisioningComplete)
		{
			if (!liveWindows11 || !verifiedSetupLineage)
			{
				return Create(
					BootMachineClassification.ConflictingEvidence,
					windowsIdentity,
					false,
					false,
					false,
					"Operational State claims a sealed SyriLio mission, but live Windows 11 plus durable SyriLio transition provenance are not both verified.");
			}

			return Create(
				BootMachineClassification.SealedSyriLioProvisioningMission,
				windowsIdentity,
				true,
				false,
				true,
				$"Live Windows 11 build {windowsIdentity.BuildNumber} agrees with the sealed SyriLio provisioning verdict.");
		}

		// Example: an active mission on live Windows 11 with unverified lineage and PathA
		// attempted has mvpStateAdvanced true, so it skips the unproven check and the Windows 10
		// check and becomes ActiveSyriLioProvisioningMission. With no path attempted and an
		// earlier checkpoint, it is Windows11WithUnprovenSyriLioProvenance instead.
		if (activeMissionIdentity)
		{
			if (verifiedSetupLineage && !liveWindows11)
			{
				return Create(
					BootMachineClassification.ConflictingEvidence,
					windowsIdentity,
					false,
					false,
					false,
					"Durable state claims Windows 11 provisioning was verified, but live Windows identity is not in the Windows 11 build family.");
			}

			if (liveWindows11 && !verifiedSetupLineage && !mvpStateAdvanced)
			{
				return Create(
					BootMachineClassification.Windows11WithUnprovenSyriLioProvenance,
					windowsIdentity,
					false,
					false,
					false,
					"An active SyriLio mission exists, but live Windows 11 has no verified Setup lineage or sealed SyriLio transition provenance for this mission.");
			}

			// A build that is neither Windows 11 nor a supported Windows 10 candidate leaves the
			// active mission Uncertain.
			if (!liveWindows11 && !windowsIdentity.IsSupportedWindows10Candidate)
			{
				return Create(
					BootMachineClassification.Uncertain,
					windowsIdentity,
					false,
					false,
					false,
					"The active mission is not running on a strongly classified Windows 10 predecessor candidate or Windows 11 successor build family. " +
					windowsIdentity.Detail);
			}

			return Create(
				BootMachineClassification.ActiveSyriLioProvisioningMission,
				windowsIdentity,
				true,
				false,
				true,
				liveWindows11
					? "Active mission " + authorityPreflight.AdjudicatedMissionId + " is correlated with live Windows 11 and has sufficient Setup lineage for startup reconciliation."
					: "Active mission " + authorityPreflight.AdjudicatedMissionId + " is correlated with a live supported Windows 10 predecessor candidate.");
		}

		// From here no mission is active or sealed, so verified lineage has no owning mission and
		// is treated as contradictory.
		if (verifiedSetupLineage)
		{
			return Create(
				BootMachineClassification.ConflictingEvidence,
				windowsIdentity,
				false,
				false,
				false,
				"Durable state claims verified SyriLio Windows 11 provenance, but no active or sealed mission identity owns that history.");
		}

		// Windows 11 without any mission lineage is not eligible for reconciliation or admission.
		if (liveWindows11)
		{
			return Create(
				BootMachineClassification.Windows11WithUnprovenSyriLioProvenance,
				windowsIdentity,
				false,
				false,
				false,
				$"Windows 11 build {windowsIdentity.BuildNumber} is live, but no SyriLio mission lineage proves that SyriLio owns this machine history.");
		}

		// The only outcome that allows fresh continuity: no mission history is present and the
		// build is a supported Windows 10 candidate.
		if (windowsIdentity.IsSupportedWindows10Candidate)
		{
			return Create(
				BootMachineClassification.OrdinaryPreProvisionMachine,
				windowsIdentity,
				true,
				true,
				true,
				$"No active SyriLio mission exists and live Windows identity is a supported Windows 10 predecessor candidate ({windowsIdentity.ProductName}, build {windowsIdentity.BuildNumber}).");
		}

		return Create(
			BootMachineClassification.Uncertain,
			windowsIdentity,
			false,
			false,
			false,
			"Live Windows identity does not match a supported pre-provision candidate and does not establish Windows 11 successor classification. " +
			windowsIdentity.Detail);
	}

	/// <summary>
	/// Positional helper whose flag order is reconciliation, fresh continuity, then Boot admission
	/// eligibility.
	/// </summary>
	private static BootCurrentMachineAssessment Create(
		BootMachineClassification classification,
		CurrentWindowsIdentityEvidence identity,
		bool reconciliationEligible,
		bool freshContinuityEligible,
		bool bootAdmissionEligible,
		string detail) =>
		new(classification, identity, reconciliationEligible, freshContinuityEligible, bootAdmissionEligible, detail);
}
