/*
 * Saves the mission state as one indented JSON snapshot file and records step history as
 * one-entry-per-line JSON in an append-only ledger. A single semaphore makes LoadAsync and
 * PersistAsync take turns within one store instance. As a result, appends from that instance never
 * interleave, and a load never overlaps a write. Loading returns a fresh default snapshot if the
 * file is missing, holds JSON null, or fails to parse, and a file that fails to parse is renamed
 * aside. Persisting writes the snapshot through a temp file and then optionally appends one ledger
 * entry.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Mission;

/// <summary>
/// One ledger record of a step attempt. EntryId and CorrelationId default to a new GUID per
/// instance, and TimestampUtc defaults to the moment of creation.
/// </summary>
public sealed record GenesisMissionLedgerEntry
{
    public Guid EntryId { get; init; } = Guid.NewGuid();

    public string MissionId { get; init; } = string.Empty;

    public string ModuleId { get; init; } = string.Empty;

    public string MissionType { get; init; } = string.Empty;

    public string MissionVersion { get; init; } = "1.0";

    public string SegmentId { get; init; } = string.Empty;

    public string? RouteId { get; init; }

    public string StepId { get; init; } = string.Empty;

    public int StepVersion { get; init; } = 1;

    public string StepName { get; init; } = string.Empty;

    public GenesisStepStatus Status { get; init; }

    public int AttemptNumber { get; init; } = 1;

    public long BootNumber { get; init; }

    public string? ExpectedState { get; init; }

    public string? ObservedState { get; init; }

    public string? Decision { get; init; }

    public string? FailureCode { get; init; }

    public string? FailureDetail { get; init; }

    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? StartedUtc { get; init; }

    public DateTimeOffset? CompletedUtc { get; init; }

    public TimeSpan? Duration { get; init; }

    public string? PreviousStepId { get; init; }

    public string? NextStepId { get; init; }

    public Guid CorrelationId { get; init; } = Guid.NewGuid();
}

public sealed class GenesisMissionLedgerStore
{
    /// <summary>
    /// One-slot gate held for the whole body of each public method and released in finally, so
    /// exceptions or cancellation don't leave it taken.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private const string SnapshotFileName = "genesis-mission-snapshot.json";
    private const string LedgerFileName = "genesis-mission-ledger.jsonl";
    private readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Not indented, so each serialized entry stays on a single line of the .jsonl ledger.
    /// </summary>
    private readonly JsonSerializerOptions _ledgerJson = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public string SnapshotPath => Path.Combine(RuntimePaths.Session, SnapshotFileName);

    public string LedgerPath => Path.Combine(RuntimePaths.Systory, LedgerFileName);

    public async Task<GenesisMissionSnapshot> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            Directory.CreateDirectory(RuntimePaths.Session);
            Directory.CreateDirectory(RuntimePaths.Systory);

            if (!File.Exists(SnapshotPath))
            {
                return new GenesisMissionSnapshot();
            }

            await using var stream = File.OpenRead(SnapshotPath);

            // Only JsonException is caught below, so I/O errors reach the caller after the gate is
            // released.
            var snapshot = await JsonSerializer.DeserializeAsync<GenesisMissionSnapshot>(
                stream,
                _json,
                cancellationToken);

            // A file containing the literal null deserializes to null, which is replaced by a
            // default snapshot.
            return snapshot ?? new GenesisMissionSnapshot();
        }
        catch (JsonException)
        {
            // The file is renamed with a UTC timestamp suffix to the second. Because overwrite is
            // false, a name already taken makes the move throw.
            var corrupt = SnapshotPath + $".corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}";

            if (File.Exists(SnapshotPath))
            {
                // The read stream was scoped to the try block and is disposed before this catch
                // runs, so the file can be moved.
                File.Move(SnapshotPath, corrupt, overwrite: false);
            }

            return new GenesisMissionSnapshot();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PersistAsync(
        GenesisMissionSnapshot snapshot,
        GenesisMissionLedgerEntry? appendEntry = null,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);

        try
        {
            Directory.CreateDirectory(RuntimePaths.Session);
            Directory.CreateDirectory(RuntimePaths.Systory);

            // The temp file sits beside the snapshot, so the final move stays within one
            // directory.
            var temp = SnapshotPath + ".tmp";

            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, _json, cancellationToken);
            }

            // The snapshot is replaced only after serialization has finished. A failure while
            // writing leaves the previous snapshot in place.
            File.Move(temp, SnapshotPath, overwrite: true);

            // The entry is appended after the snapshot move, so if the append fails, the new
            // snapshot is already on disk without its ledger line.
            if (appendEntry is not null)
            {
                var line = JsonSerializer.Serialize(appendEntry, _ledgerJson) + Environment.NewLine;

                await File.AppendAllTextAsync(
                    LedgerPath,
                    line,
                    cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
