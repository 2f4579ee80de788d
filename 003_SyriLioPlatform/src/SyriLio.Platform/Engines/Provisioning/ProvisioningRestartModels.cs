/*
 * Declares the pre-Setup restart governor's dispositions and the decision record it returns. Each
 * static factory fixes the disposition and, except Hold, builds the Reason text from the
 * continuation step id, so callers supply only the id and evidence.
 */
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

    /// <summary>Startup or Owner-admission decision of the pre-Setup restart governor.</summary>
    public sealed record PreSetupRestartGovernorDecision(
        PreSetupRestartGovernorDisposition Disposition,
        string? ContinuationStepId,
        bool LaterPhysicalBootObserved,
        string Reason,
        string Evidence)
    {
        /// <summary>
        /// Carries no continuation and empty evidence, and its reason is fixed text.
        /// </summary>
        public static PreSetupRestartGovernorDecision NotApplicable() =>
            new(PreSetupRestartGovernorDisposition.NotApplicable, null, false, "No pre-Setup restart governor receipt is active.", string.Empty);

        /// <summary>
        /// The only factory that accepts a null continuation and takes the reason from the caller.
        /// </summary>
        public static PreSetupRestartGovernorDecision Hold(string? continuation, string reason, string evidence) =>
            new(PreSetupRestartGovernorDisposition.Hold, continuation, false, reason, evidence);

        /// <summary>
        /// Among the factories, only Ready can set LaterPhysicalBootObserved to true. For example,
        /// Ready("s1", true, e) gives the reason "Exact continuation s1 is ready for Owner
        /// admission."
        /// </summary>
        public static PreSetupRestartGovernorDecision Ready(string continuation, bool laterPhysicalBootObserved, string evidence) =>
            new(PreSetupRestartGovernorDisposition.ReadyToResume, continuation, laterPhysicalBootObserved,
                "Exact continuation " + continuation + " is ready for Owner admission.", evidence);

        /// <summary>
        /// Reports that a later physical boot has not yet been seen, so LaterPhysicalBootObserved
        /// is false.
        /// </summary>
        public static PreSetupRestartGovernorDecision Waiting(string continuation, string evidence) =>
            new(PreSetupRestartGovernorDisposition.WaitingForLaterBoot, continuation, false,
                "A controlled restart is scheduled; exact continuation " + continuation + " waits for a later physical boot.", evidence);

        /// <summary>
        /// Used while the restart still needs Owner authorization. No later boot is recorded yet.
        /// </summary>
        public static PreSetupRestartGovernorDecision AwaitingOwner(string continuation, string evidence) =>
            new(PreSetupRestartGovernorDisposition.AwaitingOwnerRestart, continuation, false,
                "Windows servicing requires a restart that the Owner authorizes before exact continuation " + continuation + ".", evidence);
    }
}
