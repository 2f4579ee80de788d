/*
 * Runs a three-step Windows maintenance pass in a fixed order: it clears temporary folders,
 * empties the Recycle Bin and runs defrag on the system drive. Each step runs on a pool thread
 * while RunStepAsync advances a simulated percentage and reports it through IProgress. Step state
 * lives in one list of mutable operation objects, and callers only ever receive copies of it. The
 * run stops before any step unless the process has Administrator rights. Overall success requires
 * that every step ends Completed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SyriLio.Platform.Engines.TuneUp;

/// <summary>
/// A step starts Pending, becomes Running in RunStepAsync, and then ends Completed or Failed
/// according to its StepResult.
/// </summary>
public enum FullTuneUpOperationStatus
{
    Pending,
    Running,
    Completed,
    Failed,
    Skipped
}
/// <summary>
/// Holds the mutable state of one step; the engine keeps the live instances and hands out copies
/// made by Snapshot.
/// </summary>
public sealed class FullTuneUpOperation
{
    public string Name { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public FullTuneUpOperationStatus Status { get; set; } = FullTuneUpOperationStatus.Pending;
    public int ProgressPercent { get; set; }
    public double RecoveredMb { get; set; }
    public string Detail { get; set; } = string.Empty;
}
/// <summary>
/// EstimatedMinutesRemaining carries the count of steps from the current one to the end, not a
/// timed estimate.
/// </summary>
public sealed record FullTuneUpProgressUpdate(
    int OverallPercent,
    int CurrentIndex,
    string CurrentOperation,
    string CurrentPurpose,
    int EstimatedMinutesRemaining,
    IReadOnlyList<FullTuneUpOperation> Operations,
    bool IsComplete = false);
public sealed record FullTuneUpResult(
    bool Success,
    double TotalRecoveredMb,
    bool WindowsIntegrityVerified,
    IReadOnlyList<FullTuneUpOperation> Operations,
    string Message);
public sealed class FullTuneUpEngine
{
    private readonly List<FullTuneUpOperation> _operations;
    /// <summary>
    /// These flags are OR-ed together so that SHEmptyRecycleBin shows no confirmation dialog, no
    /// progress UI and plays no sound.
    /// </summary>
    private const uint SherbNoConfirmation = 0x00000001;
    private const uint SherbNoProgressUi = 0x00000002;
    private const uint SherbNoSound = 0x00000004;
    /// <summary>
    /// List positions matter: RunAsync addresses the steps by index 0 to 2, and index 2 gets the
    /// slower progress pacing.
    /// </summary>
    public FullTuneUpEngine()
    {
        _operations =
        [
            new()
            {
                Name = "Temporary Files",
                Purpose = "Removing temporary Windows and application files to recover disk space before provisioning."
            },
            new()
            {
                Name = "Recycle Bin",
                Purpose = "Checking the Recycle Bin and safely clearing files the owner has already deleted."
            },
            new()
            {
                Name = "Storage Optimization",
                Purpose = "Running the correct drive optimization for this system drive, including TRIM for SSDs."
            }
        ];
    }
    public async Task<FullTuneUpResult> RunAsync(IProgress<FullTuneUpProgressUpdate>? progress, CancellationToken cancellationToken)
    {
        // When the process lacks Administrator rights, this returns before any work, so every
        // operation in the snapshot is still Pending.
        if (!IsRunningAsAdministrator())
        {
            return new(false, 0, false, Snapshot(), "Administrator rights are required for the full provisioning Tune-Up.");
        }
        await RunStepAsync(0, "Cleaning temporary files…", CleanTemporaryFiles, progress, cancellationToken);
        await RunStepAsync(1, "Checking Recycle Bin…", EmptyRecycleBin, progress, cancellationToken);
        await RunStepAsync(2, IsSystemDriveSsd() ? "Optimizing SSD (TRIM)…" : "Optimizing HDD…", OptimizeSystemDrive, progress, cancellationToken);
        double total = _operations.Sum(x => x.RecoveredMb);
        // A single Failed step makes ok false, yet the remaining steps still run.
        bool ok = _operations.All(x => x.Status == FullTuneUpOperationStatus.Completed);
        progress?.Report(new(100, 2, ok ? "Tune-Up Complete" : "Tune-Up completed with warnings", "Provisioning preparation is complete.", 0, Snapshot(), true));
        return new(ok, total, false, Snapshot(), ok ? "Full Tune-Up completed successfully." : "Full Tune-Up completed with warnings.");
    }
    /// <summary>
    /// Cancelling ends the polling loop or the delay with an OperationCanceledException out of
    /// RunAsync. The action already running through Task.Run is not stopped by the token.
    /// </summary>
    private async Task RunStepAsync(int index, string currentOperation, Func<StepResult> action, IProgress<FullTuneUpProgressUpdate>? progress, CancellationToken token)
    {
        var op = _operations[index];
        op.Status = FullTuneUpOperationStatus.Running;
        op.ProgressPercent = 5;
        Report(index, currentOperation, progress);
        var work = Task.Run(action, token);
        bool longOperation = index == 2;
        while (!work.IsCompleted)
        {
            token.ThrowIfCancellationRequested();
            int ceiling = 98;
            // The percentage is simulated, not measured. Short steps gain 10 every 500 ms. Step 2
            // gains 5 every 2500 ms until it reaches 90, then 2 at a time, so from 5 it goes 10,
            // 15 … 90, 92 … 98. The ceiling of 98 keeps 100 for real completion.
            int increment = longOperation ? (op.ProgressPercent < 90 ? 5 : 2) : 10;
            op.ProgressPercent = Math.Min(ceiling, op.ProgressPercent + increment);
            Report(index, currentOperation, progress);
            await Task.Delay(longOperation ? 2500 : 500, token);
        }
        StepResult result;
        // An exception thrown by the action becomes a Failed result with its message here, instead
        // of escaping RunAsync.
        try { result = await work; }
        catch (Exception ex) { result = new(false, "Unable to complete step: " + ex.Message, 0); }
        op.Status = result.Success ? FullTuneUpOperationStatus.Completed : FullTuneUpOperationStatus.Failed;
        op.ProgressPercent = 100;
        // RecoveredMb is clamped so that a negative value cannot lower the total summed in
        // RunAsync.
        op.RecoveredMb = Math.Max(0, result.RecoveredMb);
        op.Detail = result.Message;
        Report(index, currentOperation, progress);
        await Task.Delay(250, token);
    }
    private void Report(int index, string currentOperation, IProgress<FullTuneUpProgressUpdate>? progress)
    {
        // Worked example: step index 1 at 50% gives completed 1.5, and 1.5 × 100 / 3 rounds to 50
        // overall.
        double completed = index + (_operations[index].ProgressPercent / 100d);
        int percent = (int)Math.Round(completed * 100d / _operations.Count);
        progress?.Report(new(percent, index, currentOperation, _operations[index].Purpose, Math.Max(0, _operations.Count - index), Snapshot()));
    }
    /// <summary>
    /// Each report gets fresh copies, so a progress handler on another thread never sees the list
    /// change after the report was made.
    /// </summary>
    private IReadOnlyList<FullTuneUpOperation> Snapshot() => _operations.Select(x => new FullTuneUpOperation { Name = x.Name, Purpose = x.Purpose, Status = x.Status, ProgressPercent = x.ProgressPercent, RecoveredMb = x.RecoveredMb, Detail = x.Detail }).ToArray();
    private static StepResult CleanTemporaryFiles()
    {
        long bytes = 0;
        bytes += CleanDirectoryContents(Path.GetTempPath());
        bytes += CleanDirectoryContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
        double mb = BytesToMb(bytes);
        return new(true, mb > 0 ? "Removed " + FormatSpace(mb) + " from temporary folders." : "Temporary folders checked; nothing removable was found.", mb);
    }
    /// <summary>
    /// This deletes only the direct children of path. A top-level file's attributes are reset to
    /// Normal so that read-only files can be deleted. Sizes are counted only when the delete call
    /// returns without throwing, so locked items are skipped silently.
    /// </summary>
    private static long CleanDirectoryContents(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return 0;
        long removed = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
            {
                try { long length = new FileInfo(file).Length; File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); removed += length; }
                catch { }
            }
            foreach (var folder in Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly))
            {
                // The folder's size is taken before the recursive delete. If that delete throws
                // partway, none of the folder is counted, even though part of it may be gone.
                try { long length = DirectorySize(folder); Directory.Delete(folder, true); removed += length; }
                catch { }
            }
        }
        catch { }
        return removed;
    }
    private static StepResult EmptyRecycleBin()
    {
        long before = GetRecycleBinBytes();
        // A null root targets the Recycle Bin of every drive.
        int result = SHEmptyRecycleBin(IntPtr.Zero, null, SherbNoConfirmation | SherbNoProgressUi | SherbNoSound);
        // A non-zero HRESULT counts as failure only when something was in the bin. With an empty
        // bin the step still succeeds and reports nothing recovered.
        if (result != 0 && before > 0) return new(false, "Recycle Bin cleanup could not complete.", 0);
        double mb = BytesToMb(before);
        return new(true, mb > 0 ? "Recycle Bin emptied; recovered " + FormatSpace(mb) + "." : "Recycle Bin checked; already empty.", mb);
    }
    private static StepResult OptimizeSystemDrive()
    {
        // A root such as C:\ becomes C: here, the form defrag receives ahead of its switch.
        string root = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
        bool ssd = IsSystemDriveSsd();
        // SSDs get /L (retrim) and other drives get /O (media-appropriate optimization). The step
        // allows up to one hour.
        bool ok = RunProcessAndRequireSuccess("defrag.exe", ssd ? root + " /L" : root + " /O", TimeSpan.FromHours(1));
        if (!ok) return new(false, "Storage optimization could not complete.", 0);
        return new(true, ssd ? "SSD TRIM optimization complete." : "HDD optimization complete.", 0);
    }
    private static bool RunProcessAndRequireSuccess(string file, string args, TimeSpan timeout)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // On timeout the whole process tree is killed, and the step reports failure.
            if (process == null || !process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { process?.Kill(true); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch { return false; }
    }
    private static bool IsSystemDriveSsd()
    {
        // Only the first character of the system root is used, the drive letter that Get-Partition
        // expects.
        string letter = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").Substring(0, 1);
        string output = RunPowerShell("Get-PhysicalDisk | Where-Object { $_.DeviceId -eq (Get-Partition -DriveLetter " + letter + ").DiskNumber } | Select-Object -ExpandProperty MediaType");
        // MediaType SSD or SCM counts as solid state. Empty output from a failed or timed-out
        // query selects the HDD path.
        return output.Contains("SSD", StringComparison.OrdinalIgnoreCase) || output.Contains("SCM", StringComparison.OrdinalIgnoreCase);
    }
    private static string RunPowerShell(string command)
    {
        try
        {
            // Embedded double quotes are backslash-escaped so the script survives inside the
            // quoted -Command argument.
            using var process = Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "\\\"") + "\"", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
            // The query gets 7 seconds. After that, or if the process fails to start, the result
            // is an empty string.
            if (process == null || !process.WaitForExit(7000)) { try { process?.Kill(); } catch { } return string.Empty; }
            return process.StandardOutput.ReadToEnd().Trim();
        }
        catch { return string.Empty; }
    }
    private static bool IsRunningAsAdministrator()
    {
        try { using var identity = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }
    private static double GetSystemDriveFreeSpaceGb()
    {
        try { var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\"); return drive.AvailableFreeSpace / 1024d / 1024d / 1024d; }
        catch { return 0; }
    }
    /// <summary>
    /// This sums file lengths recursively. Unreadable files are skipped, and an enumeration failure
    /// returns whatever was summed so far.
    /// </summary>
    private static long DirectorySize(string path)
    {
        long size = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try { size += new FileInfo(file).Length; } catch { }
            }
        }
        catch { }
        return size;
    }
    private static double BytesToMb(long bytes) => bytes / 1024d / 1024d;
    /// <summary>
    /// Examples: 0.04 gives "0 MB", 12.6 gives "13 MB", and 1536 gives "1.5 GB".
    /// </summary>
    public static string FormatSpace(double mb)
        => mb < 0.05 ? "0 MB" : mb >= 1024 ? $"{(mb / 1024):0.0} GB" : $"{Math.Round(mb):0} MB";
    [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref ShQueryRbInfo info);
    [DllImport("Shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? root, uint flags);
    private sealed record StepResult(bool Success, string Message, double RecoveredMb);
    [StructLayout(LayoutKind.Sequential)]
    private struct ShQueryRbInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }
    private static long GetRecycleBinBytes()
    {
        try
        {
            // cbSize must hold the structure size before the call. A return of 0 (S_OK) means
            // i64Size is valid, and any other result counts as 0 bytes.
            var info = new ShQueryRbInfo { cbSize = Marshal.SizeOf<ShQueryRbInfo>() };
            return SHQueryRecycleBin(null, ref info) == 0 ? Math.Max(0, info.i64Size) : 0;
        }
        catch { return 0; }
    }
}
