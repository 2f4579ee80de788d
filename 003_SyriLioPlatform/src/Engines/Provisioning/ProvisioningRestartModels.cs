namespace SyriLio.Platform.Engines.Provisioning
{
    public enum PreSetupRestartGovernorDisposition
    {
        NotApplicable,
        AwaitingOwnerRestart,
        WaitingForLaterBoot,
        ReadyToResume,
        Hold
    }
}
