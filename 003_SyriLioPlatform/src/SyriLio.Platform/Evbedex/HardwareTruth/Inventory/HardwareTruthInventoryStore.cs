/*
 * Persists hardware truth snapshots as indented JSON and reads the latest one back. Save writes
 * the text report to the reports folder, overwrites the latest snapshot JSON, and adds a
 * timestamped copy under a History subfolder of the snapshots folder. Before writing, it clears
 * older JSON files and any History folder from the reports folder. LoadPrevious reads only the
 * latest JSON that Save wrote.
 */
using SyriLio.Platform.Runtime;
using System.IO;
using System.Text.Json;
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Inventory;

/// <summary>
/// Stores the latest hardware truth snapshot and report and keeps a history of snapshots.
/// </summary>
public sealed class HardwareTruthInventoryStore
{
    /// <summary>
    /// Returns null both when the file is absent and when reading or deserializing throws, so a
    /// first run and an unreadable file look the same to callers.
    /// </summary>
    public HardwareTruthSnapshot? LoadPrevious()
    {
        try
        {
            var file = Path.Combine(RuntimePaths.HardwareTruthSnapshots, "HardwareTruth_Latest.json");
            return File.Exists(file)
                ? JsonSerializer.Deserialize<HardwareTruthSnapshot>(File.ReadAllText(file), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(HardwareTruthSnapshot snapshot, string report)
    {
        var reportRoot = RuntimePaths.HardwareTruthReports;
        var historyRoot = RuntimePaths.HardwareTruthSnapshots;
        var pruneRoot = Path.Combine(historyRoot, "History");
        Directory.CreateDirectory(reportRoot);
        Directory.CreateDirectory(pruneRoot);
        // Only `HardwareTruth*.json` files and the History folder under the reports root are
        // removed; the `.txt` report written below is overwritten instead.
        RemoveLegacyOperationalFiles(reportRoot, "HardwareTruth");

        // Snapshots whose TimestampUtc falls in the same second get the same history name, so the
        // later save replaces the earlier copy.
        var stamp = snapshot.TimestampUtc.ToString("yyyyMMdd_HHmmss");
        var json = JsonSerializer.Serialize(snapshot, JsonOptions);
        File.WriteAllText(Path.Combine(reportRoot, "HardwareTruth_Latest.txt"), report);
        File.WriteAllText(Path.Combine(historyRoot, "HardwareTruth_Latest.json"), json);
        File.WriteAllText(Path.Combine(pruneRoot, $"HardwareTruth_{stamp}.json"), json);
    }

    private static void RemoveLegacyOperationalFiles(string reportRoot, string prefix)
    {
        foreach (var path in Directory.EnumerateFiles(reportRoot, prefix + "*.json"))
        {
            // A file that fails to delete is skipped so the remaining files are still tried.
            try { File.Delete(path); } catch { }
        }

        var history = Path.Combine(reportRoot, "History");
        if (!Directory.Exists(history))
        {
            return;
        }

        try
        {
            Directory.Delete(history, recursive: true);
        }
        catch
        {
            // not fatal, if in use
        }
    }

    /// <summary>
    /// Shared by Save and LoadPrevious so snapshots are written and read with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
