/*
 * Starts the platform by running a fixed current-user scheduled task through schtasks.exe. Only
 * when that run reports a nonzero exit code does it find the platform executable, start it
 * elevated with a configure flag, and run the task once more. Main turns every outcome into a
 * process exit code: the task or configuration code, 1223 when elevation is declined, or 1 for any
 * other exception.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SyriLio.Launcher;

/// <summary>
/// Standard-privilege launcher. Runs only the fixed scheduled-task name and
/// requests elevation only for first-run broker setup.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Because the task name is a constant, no outside input ever reaches the schtasks argument
    /// string.
    /// </summary>
    private const string TaskName = "PELRALOR-SyriLio-Launch";
    private const string PlatformExeName = "SyriLio.Platform.exe";
    private const string SyriLioAppUserModelId = "PELRALOR.SyriLio";

    /// <summary>
    /// The returned HRESULT is discarded in Main, so failing to set taskbar grouping does not stop
    /// the launch.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    [STAThread]
    private static int Main()
    {
        try
        {
            // Share one app user model ID so the launcher and the UI are
            // grouped together in the taskbar.
            _ = SetCurrentProcessExplicitAppUserModelID(SyriLioAppUserModelId);

            var firstRun = RunBrokerTask();
            // Zero also covers a schtasks run still going after the timeout. Any nonzero code,
            // including 2 when no process started, leads to first-run setup.
            if (firstRun == 0)
            {
                return 0;
            }

            // First-run setup is the ONLY UAC prompt. It configures this
            // current-user scheduled broker and then returns.
            var platformExe = ResolvePlatformExecutable();
            var configured = ConfigureBrokerWithUac(platformExe);
            // A nonzero code from the elevated configure step is returned as is, with no retry of
            // the task.
            if (configured != 0)
            {
                return configured;
            }

            // Retry once. Subsequent launches invoke only the fixed task name.
            return RunBrokerTask();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled-operation code, raised when the user declines the
            // elevation prompt. It is passed through so it stays distinct from other failures.
            return 1223;
        }
        catch
        {
            // Any other exception, such as the FileNotFoundException from
            // ResolvePlatformExecutable, becomes exit code 1.
            return 1;
        }
    }

    private static int RunBrokerTask()
    {
        // Uses the full path in the system folder rather than a PATH lookup.
        var schtasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");
        var psi = new ProcessStartInfo
        {
            FileName = schtasks,
            Arguments = "/Run /TN \"" + TaskName + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            return 2;
        }

        // This timeout only prevents a stuck schtasks.exe.
        process.WaitForExit(5000);
        // A schtasks process still running after 5 seconds yields 0, so Main treats the run as a
        // success and skips setup.
        return process.HasExited ? process.ExitCode : 0;
    }

    private static int ConfigureBrokerWithUac(string platformExe)
    {
        var workingDirectory = Path.GetDirectoryName(platformExe) ?? AppContext.BaseDirectory;

        // The runas verb requires UseShellExecute to be true; together they raise the elevation
        // prompt.
        var psi = new ProcessStartInfo
        {
            FileName = platformExe,
            Arguments = "--configure-elevated-launch",
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal
        };

        using var process = Process.Start(psi);
        if (process == null)
        {
            return 3;
        }

        // Waits with no timeout, because the retry in Main needs configuration to have finished.
        process.WaitForExit();
        return process.ExitCode;
    }

    private static string ResolvePlatformExecutable()
    {
        // Shipping layout: both EXEs live together in the app directory.
        var sameDirectory = Path.Combine(AppContext.BaseDirectory, PlatformExeName);
        if (File.Exists(sameDirectory))
        {
            return sameDirectory;
        }

        // Development fallback: look in the repository's bin folders.
        var launcherBuildDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        // For a base directory of R\a\b\Debug\net10.0-windows, repoRoot is R and configurationDir
        // is Debug. That gives R\bin\Debug\net10.0-windows\SyriLio.Platform.exe.
        var repoRoot         = launcherBuildDirectory.Parent?.Parent?.Parent?.Parent;
        var configurationDir = launcherBuildDirectory.Parent?.Name;

        if (repoRoot != null && !string.IsNullOrWhiteSpace(configurationDir))
        {
            var repoBinCandidate = Path.Combine(
                repoRoot.FullName,
                "bin",
                configurationDir,
                "net10.0-windows",
                PlatformExeName);

            if (File.Exists(repoBinCandidate))
            {
                return repoBinCandidate;
            }
        }

        if (repoRoot != null)
        {
            // Debug is checked before Release, so it wins when both builds exist.
            foreach (var configuration in new[] { "Debug", "Release" })
            {
                var candidate = Path.Combine(
                    repoRoot.FullName,
                    "bin",
                    configuration,
                    "net10.0-windows",
                    PlatformExeName);

                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        // Main catches this exception and returns 1.
        throw new FileNotFoundException(
            "SyriLio.Platform.exe could not be located for first-run elevation authorization.");
    }
}
