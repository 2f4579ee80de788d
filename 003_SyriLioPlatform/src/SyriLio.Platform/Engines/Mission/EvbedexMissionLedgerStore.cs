/*
 * Keeps the current mission snapshot as an indented JSON document and appends ledger entries as
 * single-line JSON to a separate log, with one semaphore serializing loads and persists on the
 * same instance. Persist writes the snapshot to a .tmp sibling, moves it over the committed copy,
 * and then appends the entry. Load reconciles any leftover .tmp against the committed copy,
 * keeping the temp only if it is newer and its cursor is coherent. It then rewrites legacy
 * provisioning step identifiers into canonical form before returning.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Mission;

public sealed class EvbedexMissionLedgerStore
{
    private const string SnapshotFileName = "evbedex-mission-snapshot.json";
    private const string LedgerFileName = "evbedex-mission-ledger.jsonl";

    /// <summary>
    /// A count of one makes loads and persists on this instance run one at a time, so a load cannot
    /// reconcile a temp while a persist on the same instance is still writing it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Unindented, so each serialized entry stays on one line of the JSONL ledger.
    /// </summary>
    private readonly JsonSerializerOptions _ledgerJson = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };

    public string SnapshotPath => System.IO.Path.Combine(RuntimePaths.StateMissions, SnapshotFileName);
    public string LedgerPath => System.IO.Path.Combine(RuntimePaths.ProtectedSystory, LedgerFileName);

    public async Task<EvbedexMissionSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateMissions);
            Directory.CreateDirectory(RuntimePaths.ProtectedSystory);
            var tempPath = SnapshotPath + ".tmp";
            var committed = await TryLoadSnapshotAsync(SnapshotPath, cancellationToken);
            var temp = await TryLoadSnapshotAsync(tempPath, cancellationToken);
            // A temp whose current step equals its last completed step is discarded and deleted
            // rather than allowed to replace the committed snapshot.
            if (temp is not null && !HasCoherentCursor(temp))
            {
                temp = null;
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            var snapshot = committed;
            // Comparing nullable times gives false when either side is null, so a temp without
            // LastUpdatedUtc wins only when there is no committed snapshot.
            if (temp is not null && (
                    snapshot is null ||
                    temp.LastUpdatedUtc > snapshot.LastUpdatedUtc))
            {
                snapshot = temp;
                // Promoting the temp completes a persist that wrote the temp but stopped before
                // its move.
                File.Move(tempPath, SnapshotPath, true);
            }
            else if (temp is not null && File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            var loaded = snapshot ?? new EvbedexMissionSnapshot();
            CanonicalizeActiveProvisioningSnapshot(loaded);
            return loaded;
        }
        catch (JsonException)
        {
            var target = SnapshotPath + $".corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            if (File.Exists(SnapshotPath))
            {
                File.Move(SnapshotPath, target, false);
            }

            return new EvbedexMissionSnapshot();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only ProvisioningManager snapshots, matched ignoring case, are changed. The route is
    /// threaded through the three cursor fields in order, so a route inferred from a legacy A or B
    /// id in CurrentStepId also carries into the later fields. Each recent entry starts from its
    /// own RouteId or, if that is null, the snapshot's resolved route. Example: CurrentStepId
    /// "a-012" with no route becomes "PR-0120" with route PathAStandard.
    /// </summary>
    private static void CanonicalizeActiveProvisioningSnapshot(EvbedexMissionSnapshot snapshot)
    {
        if (!string.Equals(snapshot.ModuleId, "ProvisioningManager", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var route = snapshot.CurrentRouteId;
        EvbedexMissionStepId.TryCanonicalizeProvisioning(snapshot.CurrentStepId, route, out var currentStepId, out route);
        snapshot.CurrentStepId = currentStepId;
        EvbedexMissionStepId.TryCanonicalizeProvisioning(snapshot.LastCompletedStepId, route, out var lastCompletedStepId, out route);
        snapshot.LastCompletedStepId = lastCompletedStepId;
        EvbedexMissionStepId.TryCanonicalizeProvisioning(snapshot.NextStepId, route, out var nextStepId, out route);
        snapshot.NextStepId = nextStepId;
        snapshot.CurrentRouteId = route;

        for (var index = 0; index < snapshot.RecentEntries.Count; index++)
        {
            var entry = snapshot.RecentEntries[index];
            var entryRoute = entry.RouteId ?? route;
            EvbedexMissionStepId.TryCanonicalizeProvisioning(entry.StepId, entryRoute, out var entryStepId, out entryRoute);
            EvbedexMissionStepId.TryCanonicalizeProvisioning(entry.PreviousStepId, entryRoute, out var entryPreviousStepId, out entryRoute);
            EvbedexMissionStepId.TryCanonicalizeProvisioning(entry.NextStepId, entryRoute, out var entryNextStepId, out entryRoute);
            // Entries are replaced by copies because the record is immutable, and ids that match
            // neither pattern come back unchanged.
            snapshot.RecentEntries[index] = entry with
            {
                StepId = entryStepId ?? entry.StepId,
                PreviousStepId = entryPreviousStepId,
                NextStepId = entryNextStepId,
                RouteId = entryRoute
            };
        }
    }

    /// <summary>
    /// A cursor whose current step is also its last completed step is treated as inconsistent,
    /// while an empty current step passes.
    /// </summary>
    private static bool HasCoherentCursor(EvbedexMissionSnapshot snapshot) =>
        string.IsNullOrWhiteSpace(snapshot.CurrentStepId) ||
        !string.Equals(snapshot.CurrentStepId, snapshot.LastCompletedStepId, StringComparison.OrdinalIgnoreCase);

    private async Task<EvbedexMissionSnapshot?> TryLoadSnapshotAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<EvbedexMissionSnapshot>(stream, _json, cancellationToken);
        }
        catch (JsonException)
        {
            // An unparsable file is renamed with a UTC timestamp suffix, which keeps it for
            // inspection and stops later loads from reading it again.
            var target = path + $".corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            File.Move(path, target, false);
            return null;
        }
    }

    public async Task PersistAsync(EvbedexMissionSnapshot snapshot, EvbedexMissionLedgerEntry? appendEntry = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateMissions);
            Directory.CreateDirectory(RuntimePaths.ProtectedSystory);

            var temp = SnapshotPath + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, _json, cancellationToken);
            }

            File.Move(temp, SnapshotPath, true);

            // The ledger line is appended only after the snapshot move succeeds, so if
            // serialization or the move throws, nothing is logged for that state.
            if (appendEntry is not null)
            {
                var line = JsonSerializer.Serialize(appendEntry, _ledgerJson) + Environment.NewLine;
                await File.AppendAllTextAsync(LedgerPath, line, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
