/*
 * Checkbox stage whose IsAuthorized is true only when the box is checked; AuthorizationChanged is
 * raised on each check or uncheck.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyriLio.Platform.Views.Provisioning;

public partial class ChecklistStageView : UserControl
{
    public event EventHandler? AuthorizationChanged;

    public ChecklistStageView()
    {
        InitializeComponent();
    }

    public bool IsAuthorized => AuthorizationCheckBox.IsChecked == true;

    private void AuthorizationCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        AuthorizationChanged?.Invoke(this, EventArgs.Empty);
    }
}
