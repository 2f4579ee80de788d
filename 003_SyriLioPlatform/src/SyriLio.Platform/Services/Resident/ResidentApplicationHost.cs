using Forms = System.Windows.Forms;

namespace SyriLio.Platform.Services.Resident;

/// <summary>
/// Keeps SyriLio resident: closing the cockpit hides it, and a notification-area icon opens it again or
/// exits through <see cref="App.RequestApplicationExit"/>.
/// </summary>
public sealed class ResidentApplicationHost : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private MainWindow? _window;

    public ResidentApplicationHost()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open SyriLio", null, (_, _) => RestoreCockpit());
        menu.Items.Add("Exit SyriLio", null, (_, _) => App.RequestApplicationExit());
        _icon = new Forms.NotifyIcon
        {
            Text = "SyriLio",
            Icon = (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => RestoreCockpit();
    }

    /// <summary>
    /// Until Attach is called, RestoreCockpit does nothing and HideCockpit only shows the balloon.
    /// </summary>
    public void Attach(MainWindow window) => _window = window;

    public void HideCockpit()
    {
        _window?.Hide();
        _icon.ShowBalloonTip(3000, "SyriLio is still running", "SyriLio keeps its mission custody here. Open it again from this icon.", Forms.ToolTipIcon.Info);
    }

    public void RestoreCockpit()
    {
        if (_window is null)
            return;

        _window.Show();
        // Show alone leaves a minimized window minimized. Restoring the state first lets Activate
        // bring it forward.
        if (_window.WindowState == System.Windows.WindowState.Minimized)
            _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    public void Dispose()
    {
        // Hiding the icon before disposing it takes it out of the notification area at once.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
