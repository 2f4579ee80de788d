/*
 * Handles start-up in two launch modes. A normal launch parses its arguments, calls
 * UpdateHostRuntime.TryDetach and exits. Only a launch marked as the detached runtime takes a
 * machine-wide mutex and shows UpdateHostForm. Errors are shown in message boxes.
 */
namespace SyriLio.UpdateHost;

internal static class Program
{
    private const string MutexName = @"Global\PELRALOR.SyriLio.UpdateHost.v1";

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        if (!UpdateHostArguments.TryParse(args, out var arguments, out var argumentError))
        {
            MessageBox.Show(argumentError, "SyriLio UpdateHost", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        if (!arguments.DetachedRuntime)
        {
            if (!UpdateHostRuntime.TryDetach(arguments, out _, out var detachError))
            {
                MessageBox.Show(detachError, "SyriLio UpdateHost", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return;
        }

        // ownsMutex is false when another process already holds the name. The using keeps the
        // mutex until the form closes and Main returns.
        using var mutex = new Mutex(true, MutexName, out var ownsMutex);
        if (!ownsMutex)
        {
            MessageBox.Show("A SyriLio update is already running.", "SyriLio Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Application.Run(new UpdateHostForm(arguments));
    }
}
