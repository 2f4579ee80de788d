/*
 * Defines two immutable event-argument types whose values are fixed by their constructors. One
 * reports assessment progress as phase, activity, detail and system-state text plus a ribbon step.
 * The other reports a driver vault activity kind along with its source text.
 */
using System;

namespace SyriLio.Platform.Views.Provisioning;

public sealed class AssessmentProgressEventArgs : EventArgs
{
    public AssessmentProgressEventArgs(
        string phase,
        string activity,
        string detail,
        string systemState,
        AssessmentRibbonStep ribbonStep)
    {
        Phase = phase;
        Activity = activity;
        Detail = detail;
        SystemState = systemState;
        RibbonStep = ribbonStep;
    }

    public string Phase { get; }
    public string Activity { get; }
    public string Detail { get; }
    public string SystemState { get; }
    public AssessmentRibbonStep RibbonStep { get; }
}

public sealed class DriverVaultActivityEventArgs : EventArgs
{
    public DriverVaultActivityEventArgs(DriverVaultActivityKind kind, string source)
    {
        Kind = kind;
        Source = source;
    }

    public DriverVaultActivityKind Kind { get; }
    public string Source { get; }
}
