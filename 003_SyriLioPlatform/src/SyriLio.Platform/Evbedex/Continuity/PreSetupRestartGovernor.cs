/*
 * Declares the pre-Setup restart governor phases; None is the default for an unset value.
 */
using System.Security.Principal;
using System.Text.Json;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Evbedex.Continuity;

public enum PreSetupRestartGovernorPhase
{
    None,
    AwaitingOwnerRestart,
    RestartScheduled,
    ReadyToResume,
    Hold
}
