/*
 * Declares the assessment ribbon steps, Scan (0) to Ready (3), and the two driver vault activity
 * kinds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SyriLio.Platform.Views.Provisioning;

public enum AssessmentRibbonStep
{
    Scan = 0,
    Report = 1,
    Details = 2,
    Ready = 3
}

public enum DriverVaultActivityKind
{
    Open = 0,
    Pulse = 1
}
