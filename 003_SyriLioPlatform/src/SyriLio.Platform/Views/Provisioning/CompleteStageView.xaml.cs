/*
 * Final provisioning screen that shows the machine's name and operating system.
 */
using System.Windows.Controls;

namespace SyriLio.Platform.Views.Provisioning;

public partial class CompleteStageView : UserControl
{
    public CompleteStageView()
    {
        InitializeComponent();
    }

    public void SetTimingSummary(
        TimeSpan assessment,
        TimeSpan activation,
        TimeSpan agreements,
        TimeSpan provisioning,
        TimeSpan postProvision,
        TimeSpan mission)
    {
    }

    /// <summary>
    /// A null or blank name falls back to a generic label, and a null or blank operating system
    /// falls back to a fixed name.
    /// </summary>
    public void SetMachineSummary(string computerName, string operatingSystem)
    {
        ComputerNameText.Text = string.IsNullOrWhiteSpace(computerName)
            ? "This computer"
            : computerName;

        OperatingSystemText.Text = string.IsNullOrWhiteSpace(operatingSystem)
            ? "Windows 11"
            : operatingSystem;
    }
}
