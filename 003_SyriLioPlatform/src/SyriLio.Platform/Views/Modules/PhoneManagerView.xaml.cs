/*
 * Code-behind that only loads its markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace SyriLio.Platform.Views.Modules;

public partial class PhoneManagerView : UserControl
{
    public PhoneManagerView()
    {
        InitializeComponent();
    }
}
