using SyriLio.Platform.Engines.Mission;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Services.WallOfLegends;

public sealed record WallOfLegendsMissionAdmissionResult(bool Eligible, string Detail);

/// <summary>Only a completed, verified provisioning mission may be declared on the Wall of Legends.</summary>
public static class WallOfLegendsMissionAdmission
{
    /// <summary>
    /// Reads live application state. The overloads below that take the state explicitly hold the
    /// actual rules.
    /// </summary>
    public static WallOfLegendsMissionAdmissionResult Evaluate() =>
        Evaluate(App.OperationalStateStore.State, App.MissionEngine.Snapshot);

    public static WallOfLegendsCompletionDeclaration CreateCompletionDeclaration() =>
        CreateCompletionDeclaration(App.OperationalStateStore.State, App.MissionEngine.Snapshot);

    public static WallOfLegendsMissionAdmissionResult Evaluate(EvbedexOperationalState state, EvbedexMissionSnapshot mission)
    {
        var finalStep = PostProvisionMissionCatalog.MvpFinalization.StepId;
        // Checks run in order, and only the first failing one is reported.
        if (state.ProvisioningCheckpoint != ProvisioningCheckpoint.MissionComplete)
            return new(false, $"The provisioning mission is at {state.ProvisioningCheckpoint}, not MissionComplete.");
        if (!state.Windows11ProvisioningVerified)
            return new(false, "Windows 11 provisioning has not been verified on this machine.");
        // Both conditions are needed: the status must be Completed and the last completed step
        // must be the final step. Step ids are compared ignoring case.
        if (mission.Status != EvbedexMissionStatus.Completed ||
            !string.Equals(mission.LastCompletedStepId, finalStep, StringComparison.OrdinalIgnoreCase))
            return new(false, $"The mission engine has not sealed {finalStep} (status {mission.Status}, last completed {mission.LastCompletedStepId ?? "<none>"}).");

        return new(true, $"Mission {mission.MissionId} completed and sealed at {finalStep}.");
    }

    /// <summary>
    /// Builds the declaration from the current state whether or not Evaluate admits it. A missing
    /// last step becomes an empty string.
    /// </summary>
    public static WallOfLegendsCompletionDeclaration CreateCompletionDeclaration(EvbedexOperationalState state, EvbedexMissionSnapshot mission) =>
        new(
            mission.LastCompletedStepId ?? string.Empty,
            mission.Status.ToString(),
            state.ProvisioningCheckpoint.ToString(),
            state.Windows11ProvisioningVerified,
            state.PostProvisionNetworkResetVerified);
}
