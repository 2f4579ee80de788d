namespace SyriLio.Platform.Engines.Provisioning
{
    public enum PreProvisionRestartDisposition
    {
        NotRequired,
        RestartRequired,
        RestartScheduled,
        AwaitingPhysicalReboot,
        Verified,
        Hold
    }

    public enum PreSetupRestartGovernorDisposition
    {
        NotApplicable,
        AwaitingOwnerRestart,
        WaitingForLaterBoot,
        ReadyToResume,
        Hold
    }
}
