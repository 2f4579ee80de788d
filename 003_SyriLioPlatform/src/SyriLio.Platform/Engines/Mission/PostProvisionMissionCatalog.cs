/*
 * Holds the fixed identities of the post-provision steps, grouped by SegmentId into network,
 * driver, update, cleanup and final segments, and lists them in order. ResolveStep maps a step id
 * string back to one of these identities by searching Ordered. ResolveCurrent derives the single
 * current step from persisted operational state: the boot number at which the network reset was
 * issued, the current boot count, the verification flag and the provisioning checkpoint. CanRun
 * compares a step with that result, so a step may run only when the state points at it.
 * ResolveCurrent only ever returns one of the four POST-NETWORK steps.
 */
namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// Canonical Provisioning Manager 3.0 post-provision mission graph.
///
/// These actions continue an existing immutable run after the PR cursor reports
/// Provisioning complete. Network adapter restoration is the first executable
/// operational correction; driver, update, cleanup, and finalization actions
/// extend the same graph without changing PR-numbered provisioning activities.
/// </summary>
public static class PostProvisionMissionCatalog
{
    /// <summary>
    /// ResolveCurrent returns this step while no reset boot number has been recorded in the
    /// operational state.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity NetworkReset = new(
        StepId: "PR-9100",
        StepName: "Reconcile post-provision network state",
        SegmentId: "POST-NETWORK");

    /// <summary>
    /// ResolveCurrent returns this step while BootCount has not yet exceeded the boot number
    /// recorded when the reset was issued.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity RebootEvidence = new(
        StepId: "PR-9110",
        StepName: "Verify physical reboot after network reset",
        SegmentId: "POST-NETWORK");

    /// <summary>
    /// ResolveCurrent returns this step after a later boot, until the reset is marked verified and
    /// the checkpoint has reached NetworkRestored.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity NetworkRestored = new(
        StepId: "PR-9120",
        StepName: "Verify restored network adapter",
        SegmentId: "POST-NETWORK");

    /// <summary>
    /// This is the terminal result of ResolveCurrent: once the network checks pass, every later
    /// call returns it.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity MvpFinalization = new(
        StepId: "PR-9130",
        StepName: "Seal Provisioning Manager 1.0 mission",
        SegmentId: "POST-NETWORK");

    /// <summary>
    /// From here on, each step is listed in Ordered and found by ResolveStep, but ResolveCurrent
    /// never returns it, so CanRun is false for each. Ids inside a segment step by 5 from the
    /// segment's hundred, here 9200 to 9220.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity DriverAssurance = new(
        StepId: "PR-9200",
        StepName: "Post-provision driver assurance",
        SegmentId: "POST-DRIVER");

    public static readonly EvbedexMissionStepIdentity DriverInventory = new(
        StepId: "PR-9205",
        StepName: "Inventory post-provision driver requirements",
        SegmentId: "POST-DRIVER");

    public static readonly EvbedexMissionStepIdentity DriverDecision = new(
        StepId: "PR-9210",
        StepName: "Reconcile post-provision driver requirements",
        SegmentId: "POST-DRIVER");

    public static readonly EvbedexMissionStepIdentity DriverInstall = new(
        StepId: "PR-9215",
        StepName: "Install assured post-provision drivers",
        SegmentId: "POST-DRIVER");

    public static readonly EvbedexMissionStepIdentity DriverVerification = new(
        StepId: "PR-9220",
        StepName: "Verify post-provision driver assurance",
        SegmentId: "POST-DRIVER");

    /// <summary>
    /// The POST-UPDATE segment runs from PR-9300 to PR-9335 in steps of 5.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity WindowsUpdate = new(
        StepId: "PR-9300",
        StepName: "Govern post-provision Windows Update",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateDiscovery = new(
        StepId: "PR-9305",
        StepName: "Discover applicable Windows updates",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateClassification = new(
        StepId: "PR-9310",
        StepName: "Classify and admit Windows updates",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateInstall = new(
        StepId: "PR-9315",
        StepName: "Install admitted Windows updates",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateRebootDecision = new(
        StepId: "PR-9320",
        StepName: "Determine Windows Update reboot requirement",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateRebootEvidence = new(
        StepId: "PR-9325",
        StepName: "Verify physical reboot after Windows Update",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateRescan = new(
        StepId: "PR-9330",
        StepName: "Rescan Windows Update after install or reboot",
        SegmentId: "POST-UPDATE");

    public static readonly EvbedexMissionStepIdentity UpdateVerification = new(
        StepId: "PR-9335",
        StepName: "Verify Windows Update convergence",
        SegmentId: "POST-UPDATE");

    /// <summary>
    /// The POST-CLEANUP and POST-FINAL segments each hold a single step.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity Cleanup = new(
        StepId: "PR-9400",
        StepName: "Perform post-provision cleanup",
        SegmentId: "POST-CLEANUP");

    /// <summary>
    /// This is the last entry in Ordered.
    /// </summary>
    public static readonly EvbedexMissionStepIdentity Finalization = new(
        StepId: "PR-9500",
        StepName: "Verify post-provision finalization",
        SegmentId: "POST-FINAL");

    /// <summary>
    /// Provisioning Manager 1.0's complete finite mission: these values are
    /// new PR post-provision states on one continuous installation thread.
    /// They do not appear in, renumber, or recapitulate the PR-0000-PR-2900
    /// acquisition/installation identity sequence.
    /// </summary>
    public static IReadOnlyList<EvbedexMissionStepIdentity> MvpOrdered { get; } =
    [
        NetworkReset,
        RebootEvidence,
        NetworkRestored,
        MvpFinalization
    ];

    /// <summary>
    /// It starts with the same four network steps as MvpOrdered and then appends the driver,
    /// update, cleanup and final segments. ResolveStep searches this list, so a step left out here
    /// cannot be resolved by id.
    /// </summary>
    public static IReadOnlyList<EvbedexMissionStepIdentity> Ordered { get; } =
    [
        NetworkReset,
        RebootEvidence,
        NetworkRestored,
        MvpFinalization,

        DriverAssurance,
        DriverInventory,
        DriverDecision,
        DriverInstall,
        DriverVerification,

        WindowsUpdate,
        UpdateDiscovery,
        UpdateClassification,
        UpdateInstall,
        UpdateRebootDecision,
        UpdateRebootEvidence,
        UpdateRescan,
        UpdateVerification,

        Cleanup,
        Finalization
    ];

    /// <summary>
    /// Returns the catalog identity whose StepId matches, ignoring case. For example, "pr-9205"
    /// returns DriverInventory.
    /// </summary>
    public static EvbedexMissionStepIdentity ResolveStep(string stepId)
    {
        // Null, empty or whitespace ids throw before the search, so they never reach the
        // unknown-id error.
        ArgumentException.ThrowIfNullOrWhiteSpace(stepId);

        foreach (EvbedexMissionStepIdentity step in Ordered)
        {
            if (string.Equals(
                    step.StepId,
                    stepId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return step;
            }
        }

        // Any id not in Ordered, including PR-numbered provisioning ids such as PR-0100, ends
        // here.
        throw new InvalidOperationException(
            $"Unknown post-provision mission action '{stepId}'.");
    }

    /// <summary>
    /// The checks run in order, and each check assumes the ones before it passed. For example, with
    /// the reset issued at boot 7, BootCount 7 yields RebootEvidence. BootCount 8 with the reset
    /// unverified yields NetworkRestored. BootCount 8, verified and at the NetworkRestored
    /// checkpoint, yields MvpFinalization.
    /// </summary>
    public static EvbedexMissionStepIdentity ResolveCurrent(
        Evbedex.Continuity.EvbedexOperationalState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Do not advance from persisted request alone. The reboot intent may
        // legitimately be pending over multiple shutdown acknowledgements.
        // Advancement is gated by a later boot count.
        if (state.PostProvisionNetworkResetIssuedBootNumber is null)
        {
            return NetworkReset;
        }

        // Only a strictly greater boot count counts as proof of a reboot. An equal count means the
        // machine is still on the boot in which the reset was issued.
        if (state.BootCount <= state.PostProvisionNetworkResetIssuedBootNumber.Value)
        {
            return RebootEvidence;
        }

        // Both conditions are needed: the verified flag alone, with a checkpoint below
        // NetworkRestored, still keeps the mission on NetworkRestored.
        if (!state.PostProvisionNetworkResetVerified
            || state.ProvisioningCheckpoint <
                Evbedex.Continuity.ProvisioningCheckpoint.NetworkRestored)
        {
            return NetworkRestored;
        }

        // Foundation 3.0 seals the bounded MVP mission. The driver/update/cleanup
        // identities above remain designed but are intentionally not admitted
        // until their evidence engines exist.
        return MvpFinalization;
    }

    /// <summary>
    /// CanRun is true only for the step ResolveCurrent picks from the same state. For any step from
    /// PR-9200 onward it is therefore false.
    /// </summary>
    public static bool CanRun(
        Evbedex.Continuity.EvbedexOperationalState state,
        EvbedexMissionStepIdentity step)
    {
        // The comparison is ordinal, unlike ResolveStep, so the step must carry the catalog's
        // exact StepId casing to match.
        return string.Equals(
            ResolveCurrent(state).StepId,
            step.StepId,
            StringComparison.Ordinal);
    }
}
