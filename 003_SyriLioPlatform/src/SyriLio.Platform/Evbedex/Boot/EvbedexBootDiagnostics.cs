/*
 * Immutable record describing one boot step: cursor key, stage, title, narrative and verification,
 * plus defaulted flags and event identifiers for publishing it.
 */
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Evbedex.Boot;

public sealed record EvbedexBootState(
    string CursorKey,
    EvbedexBootStage Stage,
    string Title,
    string Narrative,
    bool Verified,
    bool IsTerminal = false,
    bool PublishSystory = true,
    string CanonicalActionId = "",
    string EventSemanticKey = "",
    SystoryLifecycleState Lifecycle = SystoryLifecycleState.Started,
    bool SuccessorEligible = false);
