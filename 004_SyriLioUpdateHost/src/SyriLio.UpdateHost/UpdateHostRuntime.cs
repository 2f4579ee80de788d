using System.ComponentModel;
using System.Diagnostics;

namespace SyriLio.UpdateHost;

/// <summary>
/// Moves the running UpdateHost out of the install folder: its files are copied to a runtime folder
/// under the temp directory and that copy is started with --detached-runtime, so the installer can
/// replace every installed file.
/// </summary>
internal static class UpdateHostRuntime
{
    public static bool TryDetach(UpdateHostArguments arguments, out string runtimeDirectory, out string error)
    {
        // A new folder per run, named with 32 hex digits, so two runs never share or overwrite a
        // copy.
        runtimeDirectory = Path.Combine(Path.GetTempPath(), "SyriLio.UpdateHost", Guid.NewGuid().ToString("N"));
        try
        {
            var sourceDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The copy is started under the same file name as this executable.
            var executableName = Path.GetFileName(typeof(UpdateHostRuntime).Assembly.Location);
            Directory.CreateDirectory(runtimeDirectory);
            // Only files directly in the base folder are copied; subfolders are not.
            foreach (var file in Directory.EnumerateFiles(sourceDirectory))
            {
                // The folder is new, so a name clash throws IOException and ends in the error
                // below.
                File.Copy(file, Path.Combine(runtimeDirectory, Path.GetFileName(file)), overwrite: false);
            }

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(runtimeDirectory, executableName),
                Arguments = arguments.ToCommandLine(detachedRuntime: true),
                WorkingDirectory = runtimeDirectory,
                UseShellExecute = false
            });
            // Success means only that the copy started, not that its update ran.
            if (process is null)
            {
                error = "The detached UpdateHost runtime did not start.";
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            error = "The UpdateHost could not leave the install folder. " + exception.Message;
            return false;
        }
    }
}
