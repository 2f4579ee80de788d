/*
 * Declares the status vocabularies for Evbedex missions and their steps, plus a three-way
 * successor eligibility flag. Step states are finer-grained than mission states, adding
 * already-satisfied, retry, skip, rollback and uncertain outcomes.
 */
using System.Text.Json;
using SyriLio.Platform.Engines.Compatibility;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Mission
{
    public enum EvbedexMissionStatus
    {
        None,
        Ready,
        Running,
        PauseRequested,
        Paused,
        Failed,
        Completed,
        Cancelled
    }

    public enum EvbedexStepStatus
    {
        Pending,
        Ready,
        Running,
        Completed,
        AlreadySatisfied,
        PauseRequested,
        PausedAfter,
        RetryScheduled,
        Failed,
        Skipped,
        Cancelled,
        RolledBack,
        Uncertain
    }

    public enum EvbedexSuccessorEligibility
    {
        /// <summary>
        /// Unspecified has value zero, so an unset field reads as neither Eligible nor NotEligible.
        /// </summary>
        Unspecified,
        Eligible,
        NotEligible
    }
}
