namespace SyriLio.UpdateHost;

/// <summary>What the .NET WinForms source generator writes for newer targets, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
