/*
 * Shows a fixed-size dialog that runs one UpdateHostService pass once the window is first shown.
 * Each progress report is copied into the status label, the detail label and the progress bar.
 * When the pass ends, the dialog shows the result and enables Close. The Progress<UpdateProgress>
 * is created on the UI thread, so its reports are posted back to that thread before Show touches
 * the controls.
 */
namespace SyriLio.UpdateHost;

/// <summary>The updater's window: status, detail, progress and a close button enabled at the end.</summary>
internal sealed class UpdateHostForm : Form
{
    private readonly UpdateHostArguments _arguments;
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 28, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
    private readonly Label _detail = new() { Dock = DockStyle.Fill };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Bottom, Height = 20 };
    private readonly Button _close = new() { Text = "Close", Dock = DockStyle.Bottom, Height = 30, Enabled = false };

    public UpdateHostForm(UpdateHostArguments arguments)
    {
        _arguments = arguments;
        Text = "SyriLio Update";
        ClientSize = new Size(480, 170);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(12);
        // Docked controls are laid out starting from the last one added. Close therefore takes the
        // bottom edge, the bar sits above it and the status takes the top. The Fill label, added
        // first, gets only the space that is left.
        Controls.Add(_detail);
        Controls.Add(_status);
        Controls.Add(_progress);
        Controls.Add(_close);
        _status.Text = "Preparing the SyriLio update";
        _close.Click += (_, _) => Close();
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        var progress = new Progress<UpdateProgress>(Show);
        UpdateRunResult result;
        using (var service = new UpdateHostService())
        {
            result = await service.RunAsync(_arguments, progress);
        }

        _status.Text = result.Success ? $"SyriLio {result.TargetVersion} is installed" : "The update was not installed";
        _detail.Text = result.Message;
        _progress.Style = ProgressBarStyle.Continuous;
        // A failed run resets the bar to 0 even if earlier reports had moved it partway.
        _progress.Value = result.Success ? 100 : 0;
        _close.Enabled = true;
    }

    private void Show(UpdateProgress update)
    {
        _status.Text = update.Status;
        _detail.Text = update.Detail;
        _progress.Style = update.Indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // Clamps the value into the bar's default 0–100 range, which the control would otherwise
        // reject: 130 shows as 100 and -5 as 0.
        _progress.Value = Math.Max(0, Math.Min(100, update.Percent));
    }
}
