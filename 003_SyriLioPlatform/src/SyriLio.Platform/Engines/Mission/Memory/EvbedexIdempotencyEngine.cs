using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Mission.Memory;

/// <summary>
/// Working snapshot that is serialized whole to the mission memory JSON file.
/// </summary>
public sealed class EvbedexMissionMemory
{
    public string? MissionId { get; set; }
    public DateTimeOffset LastUpdatedUtc { get; set; }
    public List<EvbedexMissionMemoryRecord> Records { get; set; } = new();

    /// <summary>
    /// Returns the last match, so a later record for a signature supersedes earlier ones. Case is
    /// ignored, and the result is null when nothing matches.
    /// </summary>
    public EvbedexMissionMemoryRecord? Find(string signature) =>
        Records.LastOrDefault(record =>
            string.Equals(record.RealitySignature, signature, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Mission memory operates on reality signatures and observed preconditions rather than
/// natural-language goals. Natural language is a trigger vocabulary; reality is the key.
/// </summary>
public sealed class EvbedexIdempotencyEngine
{
    private readonly EvbedexMissionMemoryStore _store;
    public EvbedexMissionMemory Memory { get; private set; } = new();

    public EvbedexIdempotencyEngine(EvbedexMissionMemoryStore? store = null)
    {
        _store = store ?? new EvbedexMissionMemoryStore();
    }

    public async Task InitializeAsync(
        string? activeMissionId,
        CancellationToken cancellationToken = default)
    {
        // If either mission id is blank, the loaded snapshot is kept unchanged, including its
        // MissionId.
        Memory = await _store.LoadAsync(cancellationToken);

        // A recovered snapshot belongs to the mission generation that created it.
        // Never let a previous mission's observations drive a fresh mission's terminal
        // Completed / AlreadySatisfied authority.
        if (!string.IsNullOrWhiteSpace(Memory.MissionId)
            && !string.IsNullOrWhiteSpace(activeMissionId)
            && !string.Equals(Memory.MissionId, activeMissionId, StringComparison.OrdinalIgnoreCase))
        {
            await _store.ClearWorkingMemoryAsync(cancellationToken);
            Memory = new EvbedexMissionMemory { MissionId = activeMissionId };
        }
    }

    public EvbedexMissionMemoryRecord? Recall(string realitySignature)
    {
        return Memory.Find(realitySignature);
    }

    public Task RememberAsync(
        EvbedexMissionMemoryRecord record,
        CancellationToken cancellationToken = default)
    {
        // The store appends the record to this live Memory only after the journal line is written.
        return _store.PersistVerifiedAsync(Memory, record, cancellationToken);
    }

    public async Task ResetForMissionAsync(
        string missionId,
        CancellationToken cancellationToken = default)
    {
        await _store.ClearWorkingMemoryAsync(cancellationToken);
        // Only the working snapshot is cleared; the reality journal keeps every earlier record.
        Memory = new EvbedexMissionMemory { MissionId = missionId };
    }
}

/// <summary>Immutable event produced after a real terminal outcome has been observed.</summary>
public sealed record EvbedexMissionMemoryRecord
{
    public required string MissionId { get; init; }
    public required string ModuleId { get; init; }
    public long BootNumber { get; init; }
    public required string SegmentId { get; init; }
    public string? RouteId { get; init; }
    public required string StepId { get; init; }
    public int StepVersion { get; init; } = 1;
    public required string RealitySignature { get; init; }
    public required string ObservedState { get; init; }
    public string? WindowOrPageSignature { get; init; }
    public string? ProcessIdentity { get; init; }
    public required EvbedexStepStatus Outcome { get; init; }
    public required string ActionTaken { get; init; }
    /// <summary>
    /// These defaults are set at construction; a with copy keeps the original timestamp and
    /// correlation id.
    /// </summary>
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;
    public Guid CorrelationId { get; init; } = Guid.NewGuid();
}

public sealed class EvbedexMissionMemoryStore
{
    private const string MemoryFileName = "evbedex-mission-memory.json";
    private const string SystoryFileName = "evbedex-reality-memory.jsonl";
    /// <summary>
    /// Serializes load, persist and clear within this instance only; separate store instances do
    /// not share the gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The journal is unindented because each record must fit on a single line of the .jsonl file.
    /// </summary>
    private readonly JsonSerializerOptions _systoryJson = new() { WriteIndented = false, PropertyNameCaseInsensitive = true };

    public string MemoryPath => Path.Combine(RuntimePaths.StateMissions, MemoryFileName);
    public string SystoryPath => Path.Combine(RuntimePaths.ProtectedSystory, SystoryFileName);

    public async Task<EvbedexMissionMemory> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateMissions);
            // A missing file yields empty memory with a null MissionId, so InitializeAsync keeps
            // it and clears nothing.
            if (!File.Exists(MemoryPath)) return new EvbedexMissionMemory();

            await using var stream = File.OpenRead(MemoryPath);
            // A JSON null literal deserializes to null and becomes empty memory.
            var memory = await JsonSerializer.DeserializeAsync<EvbedexMissionMemory>(stream, _json, cancellationToken)
                ?? new EvbedexMissionMemory();
            CanonicalizeProvisioningMemory(memory);
            return memory;
        }
        catch (JsonException)
        {
            // Only malformed JSON is handled. The file is renamed with a
            // ".corrupt-yyyyMMdd-HHmmss" UTC suffix, and because overwrite is false, a second
            // corrupt file in the same second makes the move throw.
            var backup = MemoryPath + $".corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            if (File.Exists(MemoryPath)) File.Move(MemoryPath, backup, overwrite: false);
            return new EvbedexMissionMemory();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rewrites ProvisioningManager records to canonical step and route ids and recomputes their
    /// signatures, so lookups built from canonical identities match. Records that cannot be
    /// canonicalized are left as is. Only the loaded copy changes; the file is rewritten on the
    /// next persist.
    /// </summary>
    private static void CanonicalizeProvisioningMemory(EvbedexMissionMemory memory)
    {
        for (var i = 0; i < memory.Records.Count; i++)
        {
            var record = memory.Records[i];
            if (!string.Equals(record.ModuleId, "ProvisioningManager", StringComparison.OrdinalIgnoreCase)) continue;
            if (!EvbedexMissionStepId.TryCanonicalizeProvisioning(record.StepId, record.RouteId, out var canonicalStepId, out var canonicalRouteId))
            {
                continue;
            }

            // The record stores no step name, so the step id fills that slot as well.
            var canonicalIdentity = new EvbedexMissionStepIdentity(
                canonicalStepId ?? record.StepId,
                canonicalStepId ?? record.StepId,
                record.SegmentId,
                canonicalRouteId,
                record.StepVersion);
            var observation = new EvbedexRealityObservation
            {
                ObservedState = record.ObservedState,
                WindowOrPageSignature = record.WindowOrPageSignature,
                ProcessIdentity = record.ProcessIdentity,
                ObservedUtc = record.TimestampUtc
            };
            memory.Records[i] = record with
            {
                StepId = canonicalIdentity.StepId,
                RouteId = canonicalRouteId,
                RealitySignature = EvbedexRealitySignature.Create(record.MissionId, record.BootNumber, canonicalIdentity, observation)
            };
        }
    }

    /// <summary>
    /// Writes the immutable reality event first, then replaces the working memory snapshot.
    /// Raw successes, failures, cancellations, and unknown raw results must not call this.
    /// Only verified, idempotence-eligible Completed / AlreadySatisfied / verified Skipped
    /// outcomes are safe to persist. Supplying any other record is a programming error.
    /// </summary>
    public async Task PersistVerifiedAsync(
        EvbedexMissionMemory memory,
        EvbedexMissionMemoryRecord record,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            CanonicalTopologyCutoverCoordinator.EnsureAccepted();
            Directory.CreateDirectory(RuntimePaths.StateMissions);
            Directory.CreateDirectory(RuntimePaths.ProtectedSystory);

            // The journal is appended first; if that throws, the in-memory list and snapshot stay
            // unchanged.
            var jsonLine = JsonSerializer.Serialize(record, _systoryJson) + Environment.NewLine;
            await File.AppendAllTextAsync(SystoryPath, jsonLine, cancellationToken);

            // The snapshot takes the record's mission id, replacing any earlier one.
            memory.MissionId = record.MissionId;
            memory.LastUpdatedUtc = record.TimestampUtc;
            memory.Records.Add(record);

            // The snapshot is written to a temp file and then moved over the real one, so an
            // interrupted write leaves the previous snapshot in place.
            var temp = MemoryPath + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, memory, _json, cancellationToken);
            }
            File.Move(temp, MemoryPath, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes only the JSON working memory. The append-only system story is preserved as a
    /// permanent forensic chronology so prior journeys can still be examined after a new run.
    /// </summary>
    public async Task ClearWorkingMemoryAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (File.Exists(MemoryPath))
            {
                File.Delete(MemoryPath);
            }

            // Also removes a temp file left by an interrupted persist.
            if (File.Exists(MemoryPath + ".tmp"))
            {
                File.Delete(MemoryPath + ".tmp");
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
