/*
 * Runs a PowerShell script as a hidden child process and returns its exit code with trimmed
 * standard output followed directly by trimmed standard error. The script is UTF-16LE encoded and
 * Base64-wrapped for -EncodedCommand, so its quotes and line breaks need no command-line escaping;
 * Quote builds single-quoted literals for values placed inside such scripts.
 */
using System.Diagnostics;
using System.Text;

namespace SyriLio.Platform.Engines.MediaAcquisition;

/// <summary>Runs one bounded, non-interactive PowerShell script and returns its exit code and output.</summary>
internal static class PowerShellRunner
{
    public static async Task<(int ExitCode, string Output)> RunAsync(string script, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("PowerShell could not be started.");

        // The timeout and the caller's cancellation share one token; when it fires during the
        // wait, the whole process tree is killed and the cancellation is rethrown.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(timeout);
        // Both streams start draining before the wait, so a full pipe buffer cannot block the
        // child.
        var output = process.StandardOutput.ReadToEndAsync(bounded.Token);
        var error = process.StandardError.ReadToEndAsync(bounded.Token);
        try
        {
            await process.WaitForExitAsync(bounded.Token);
        }
        catch (OperationCanceledException)
        {
            // InvalidOperationException here means the process has already exited.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        return (process.ExitCode, (await output).Trim() + (await error).Trim());
    }

    /// <summary>
    /// Doubling a single quote is PowerShell's escape inside a single-quoted string, so it's
    /// becomes 'it''s'.
    /// </summary>
    public static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
