/*
 * Defines immutable records for a timestamped snapshot of one window: its process, handle, title,
 * bounds and verdict, plus the live process and automation element it came from.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Interop;
using NodeAutomationObject = System.Windows.Automation.AutomationElement;

namespace SyriLio.Platform.Engines.WindowIdentity;

/// <summary>
/// Equality compares every field; trailing parameters default to empty strings, zero or an empty
/// Guid, so callers can leave out session, monitor, work-area and DPI details.
/// </summary>
public sealed record WindowIdentityObservation(
    DateTime TimestampUtc, string Mission, string Route, string Step, string Engine,
    string ProcessFamily, int PID, int HWND, string Title,
    double Left, double Top, double Width, double Height,
    string VisualState, bool IdentityVerified, string Event,
    string MissionId = "", Guid SessionId = default, long BootNumber = 0,
    string SemanticStage = "", string ProcessName = "", int Generation = 0,
    string WindowClass = "",
    double MonitorLeft = 0, double MonitorTop = 0, double MonitorWidth = 0, double MonitorHeight = 0,
    double WorkAreaLeft = 0, double WorkAreaTop = 0, double WorkAreaWidth = 0, double WorkAreaHeight = 0,
    uint Dpi = 0, string Adjudication = "", string Reason = "");

/// <summary>
/// Pairs live process and element objects with a recorded observation.
/// </summary>
public sealed record WindowIdentityTarget(Process Process, NodeAutomationObject Window, WindowIdentityObservation Observation);
