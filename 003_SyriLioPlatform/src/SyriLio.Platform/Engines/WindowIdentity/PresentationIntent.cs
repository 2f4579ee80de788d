using System;

namespace SyriLio.Platform.Engines.WindowIdentity;

/// <summary>
/// Interaction-critical Setup window presentation authority.
///
/// WIE owns this resolution because placement is part of the Setup window contract, not a side effect
/// of any page's local layout logic. The created WPF window declares itself to be [818 × 720];
/// immediately before it is shown, WIE resolves the canonical logical-pixel envelope from the
/// selected monitor's observed work area. This makes Setup presentation a consequence of authored
/// source-of-truth state and observed host facts rather than page-specific sizing or historical drift.
///
/// Subordinate instance payload and larger page layouts remain separately-authored contracts
/// beneath this envelope; this policy does not infer, mutate, or erase them.
/// </summary>
internal static class SetupPresentationPolicy
{
    internal const double CanonicalReferenceMonitorWidth = 1920d;
    internal const double CanonicalReferenceMonitorHeight = 1080d;
    internal const double CanonicalSetupWidth = 818d;
    internal const double CanonicalSetupHeight = 720d;
    internal const double CanonicalSetupTop = 155d;
    internal const double CanonicalSetupLeftAtReference = 551d;
    internal const double CanonicalReferenceDpi = 96d;
    internal const string PolicyId = "WIE_SETUP_PRESENTATION_V1_818x720_CENTERX_TOP155";

    internal static bool TryResolve(
        WindowIdentityObservation observation,
        out SetupPresentationEnvelope envelope,
        out string detail)
    {
        // The out parameter must be set on every path, so failures return a zero-sized envelope
        // that still carries PolicyId.
        envelope = new SetupPresentationEnvelope(0, 0, 0, 0, 0, PolicyId);

        double monitorWidth = observation.MonitorWidth;
        double monitorHeight = observation.MonitorHeight;
        if (monitorWidth <= 0 || monitorHeight <= 0)
        {
            detail = "Canonical Setup presentation policy could not resolve a target because WIE did not observe monitor geometry.";
            return false;
        }

        // Each axis falls back to monitor bounds on its own when the work area was not observed.
        double workLeft = observation.WorkAreaWidth > 0 ? observation.WorkAreaLeft : observation.MonitorLeft;
        double workTop = observation.WorkAreaHeight > 0 ? observation.WorkAreaTop : observation.MonitorTop;
        double workWidth = observation.WorkAreaWidth > 0 ? observation.WorkAreaWidth : monitorWidth;
        double workHeight = observation.WorkAreaHeight > 0 ? observation.WorkAreaHeight : monitorHeight;
        if (workWidth <= 0 || workHeight <= 0)
        {
            detail = "Canonical Setup presentation policy could not resolve a target because WIE did not observe a usable work area.";
            return false;
        }

        double monitorScale = Math.Min(monitorWidth / CanonicalReferenceMonitorWidth,
                                       monitorHeight / CanonicalReferenceMonitorHeight);
        double workScale = workWidth / CanonicalSetupWidth;
        // The height scale divides by 875, not CanonicalSetupHeight, so it drops below 1 on taller
        // work areas than the width check does. For example, a 700-high work area gives 0.8, which
        // yields 654x576.
        double workHeightScale = workHeight / 875d;
        // Capped at 1, so the window shrinks on small hosts but never grows past 818x720. Observed
        // DPI only appears in the detail text and never affects the scale.
        double scale = Math.Min(1d, Math.Min(monitorScale, Math.Min(workScale, workHeightScale)));
        // This rejects hosts whose scale is 0.1 or less, such as a monitor 192 pixels wide.
        if (scale <= 0.1)
        {
            detail = "Canonical Setup presentation policy rejected the observed monitor because it is too small to derive a usable envelope.";
            return false;
        }

        double width = Math.Round(CanonicalSetupWidth * scale);
        double height = Math.Round(CanonicalSetupHeight * scale);
        // The window is centred on the full monitor, not the work area. On a 1920-wide monitor at
        // 0, (1920-818)/2 gives 551.
        double desiredLeft = Math.Round(observation.MonitorLeft + ((monitorWidth - width) / 2d));
        double desiredTop = Math.Round(observation.MonitorTop + (CanonicalSetupTop * scale));

        // Math.Max(0, ...) keeps the clamp upper bound at or after the work-area origin, so the
        // left and top can never fall before it.
        double maxLeft = workLeft + Math.Max(0, workWidth - width);
        double maxTop = workTop + Math.Max(0, workHeight - height);
        desiredLeft = Math.Round(Math.Max(workLeft, Math.Min(desiredLeft, maxLeft)));
        desiredTop = Math.Round(Math.Max(workTop, Math.Min(desiredTop, maxTop)));

        envelope = new SetupPresentationEnvelope(
            desiredLeft,
            desiredTop,
            width,
            height,
            scale,
            PolicyId);

        detail = $"{PolicyId}: reference={CanonicalSetupWidth:F0}x{CanonicalSetupHeight:F0}@{CanonicalSetupLeftAtReference:F0},{CanonicalSetupTop:F0} on {CanonicalReferenceMonitorWidth:F0}x{CanonicalReferenceMonitorHeight:F0}; resolved={width:F0}x{height:F0}@{desiredLeft:F0},{desiredTop:F0}; monitor={monitorWidth:F0}x{monitorHeight:F0}; work={workWidth:F0}x{workHeight:F0}; observed-DPI={observation.Dpi}; scale={scale:F3}.";
        return true;
    }
}

internal sealed record SetupPresentationEnvelope(
    double Left,
    double Top,
    double Width,
    double Height,
    double Scale,
    string PolicyId);
