/*
 * Performs a one-time, fail-closed migration of a fixed list of legacy runtime files into
 * protected canonical directories and records it in an immutable receipt file. EnsureAccepted is
 * the entry point and runs under a process-wide lock. It returns a cached receipt, or a validated
 * receipt already on disk, or it copies every planned artifact through CopyAndVerify (with SHA-256
 * checks) and then writes a new receipt. Static diagnostic fields track the current stage and
 * artifact, so that WriteFailureDiagnostic can report where a failed EnsureAccepted stopped.
 * PublishAcceptance takes a receipt from EnsureAccepted and emits an engineering event, unless the
 * events file already holds one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriLio.Platform.Diagnostics;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Runtime;

/// <summary>
/// Executes the canonical topology cutover. This is deliberately small and
/// fail-closed: it does not scan for new data and select by timestamp.
/// </summary>
public static class CanonicalTopologyCutoverCoordinator
{
    /// <summary>
    /// ValidateAcceptedReceipt compares these three values ordinally against receipts read from
    /// disk, so changing any of them makes every existing receipt fail validation.
    /// </summary>
    public const string CutoverId = "WP03-B3-PROTECTED-TOPOLOGY-CUTOVER";
    public const string CutoverVersion = "1.0";
    public const string AcceptedStatus = "ACCEPTED";
    /// <summary>
    /// PublishAcceptance searches the events file for this exact substring to decide whether
    /// acceptance was already published.
    /// </summary>
    public const string AcceptanceSemanticKey = "topology.wp03.cutover.accepted";

    /// <summary>
    /// Only EnsureAccepted takes this lock; the other public methods run without it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// Process-wide cache: once it is set, later EnsureAccepted calls skip the skeleton check and
    /// all disk access.
    /// </summary>
    private static CanonicalTopologyCutoverReceipt? _cached;
    /// <summary>
    /// Last stage reported through SetDiagnosticContext; WriteFailureDiagnostic copies it, together
    /// with the three artifact fields below, into the diagnostic.
    /// </summary>
    private static string _diagnosticStage = "NOT_STARTED";
    private static string? _diagnosticArtifactId;
    private static string? _diagnosticSourcePath;
    private static string? _diagnosticDestinationPath;

    /// <summary>
    /// Whether this file exists decides whether EnsureAccepted reads an existing receipt or
    /// performs the cutover.
    /// </summary>
    public static string ReceiptPath => Path.Combine(
        RuntimePaths.Migration,
        "WP03-B3",
        "protected-topology-cutover-v1.json");

    /// <summary>
    /// Single fixed file that every WriteFailureDiagnostic call replaces, unlike the receipt, which
    /// is never overwritten.
    /// </summary>
    public static string FailureDiagnosticPath => Path.Combine(
        RuntimePaths.Migration,
        "WP03-B3",
        "Diagnostics",
        "wp03-b3-cutover-failure-diagnostic.json");

    /// <summary>
    /// Has three outcomes: the cached receipt, a validated receipt from disk with
    /// PerformedCutoverThisProcess false, or a freshly performed cutover with it true. Any
    /// exception leaves _cached unset, so the next call retries from the start.
    /// </summary>
    public static CanonicalTopologyCutoverReceipt EnsureAccepted()
    {
        lock (Gate)
        {
            SetDiagnosticContext("ENTER_ENSURE_ACCEPTED");

            if (_cached is not null)
            {
                SetDiagnosticContext("RETURN_CACHED_ACCEPTED_RECEIPT");
                return _cached;
            }

            SetDiagnosticContext("DEMAND_PROTECTED_SKELETON");
            // The skeleton check comes before the receipt check, so even a valid receipt is not
            // returned while a protected directory is missing.
            DemandProtectedSkeleton();

            if (File.Exists(ReceiptPath))
            {
                SetDiagnosticContext("READ_EXISTING_ACCEPTED_RECEIPT");
                CanonicalTopologyCutoverReceipt existing = ReadReceipt();
                ValidateAcceptedReceipt(existing);
                // The flag is cleared on the in-memory copy only, so callers can tell a read-back
                // receipt from a cutover done in this process.
                _cached = existing with { PerformedCutoverThisProcess = false };
                SetDiagnosticContext("RETURN_EXISTING_ACCEPTED_RECEIPT");
                return _cached;
            }

            // Specs are copied in plan order, and the first exception aborts the loop with no
            // receipt written. Files already copied stay at their destinations. On a rerun, each
            // of those is found identical to its unchanged source and is recorded as
            // IDENTICAL_PREEXISTING_DESTINATION, so a retry can still complete.
            IReadOnlyList<CanonicalTopologyArtifactSpec> plan = BuildPlan();
            List<CanonicalTopologyArtifactObservation> observations = new(plan.Count);

            foreach (CanonicalTopologyArtifactSpec spec in plan)
            {
                SetDiagnosticContext("COPY_AND_VERIFY", spec);
                observations.Add(CopyAndVerify(spec));
            }

            CanonicalTopologyCutoverReceipt receipt = new(
                CutoverId: CutoverId,
                CutoverVersion: CutoverVersion,
                RunId: Guid.NewGuid().ToString("N"),
                AcceptedUtc: DateTimeOffset.UtcNow,
                Status: AcceptedStatus,
                SourcePreserved: true,
                CollisionPolicy: "FAIL_CLOSED_NO_TIMESTAMP_FILENAME_OR_LATEST_PRECEDENCE",
                ReaderWriterCutover: "COORDINATED_BEFORE_AFFECTED_STORE_INITIALIZATION",
                Artifacts: observations,
                PerformedCutoverThisProcess: true);

            // Receipt is authored only after every planned artifact has an
            // exact copy or a verified identical preexisting destination. It
            // is write-through and immutable; never overwrite on conflict.
            SetDiagnosticContext("WRITE_IMMUTABLE_RECEIPT");
            // The final move uses overwrite false, so if another writer created the receipt first,
            // this throws and _cached stays null.
            WriteReceiptImmutable(receipt);

            _cached = receipt;
            SetDiagnosticContext("CUTOVER_ACCEPTED");
            return receipt;
        }
    }

    /// <summary>
    /// Applies the same four-field validation as EnsureAccepted, so only an accepted-contract
    /// receipt can be published.
    /// </summary>
    public static void PublishAcceptance(CanonicalTopologyCutoverReceipt receipt)
    {
        SetDiagnosticContext("PUBLISH_ACCEPTANCE_WITNESS");

        ArgumentNullException.ThrowIfNull(receipt);
        ValidateAcceptedReceipt(receipt);

        // This is the protected destination of the SYSTORY-ENGINEERING-EVENTS artifact, so after
        // cutover the migrated copy is what gets searched.
        string eventsPath = Path.Combine(RuntimePaths.ProtectedSystory, "engineering-events.jsonl");

        // Deduplication is a plain ordinal substring test on each line. ReadLines streams the file
        // and Any stops at the first match, so any line mentioning the key, including one migrated
        // from the legacy file, suppresses publishing.
        if (File.Exists(eventsPath) &&
            File.ReadLines(eventsPath).Any(line => line.Contains(AcceptanceSemanticKey, StringComparison.Ordinal)))
        {
            return;
        }

        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            ActionId = string.Empty,
            EventSemanticKey = AcceptanceSemanticKey,
            Engine = EngineeringEngine.Platform,
            Category = EngineeringCategory.Security,
            Severity = EngineeringSeverity.Verified,
            Outcome = EngineeringOutcome.Verified,
            Lifecycle = SystoryLifecycleState.Completed,
            Action = "Accept protected topology producer-consumer cutover",
            Target = RuntimePaths.ProtectedRoot,
            PreviousState = "Legacy EVBEDEX State/SYSTORY/WIE/Network routing",
            ResultingState = "Canonical protected State/SYSTORY/WIE/Network routing",
            Evidence = $"CutoverId={receipt.CutoverId}; Version={receipt.CutoverVersion}; RunId={receipt.RunId}; Receipt={ReceiptPath}; SourcePreserved={receipt.SourcePreserved}; ArtifactCount={receipt.Artifacts.Count}",
            Title = "WP-03 Protected Topology Cutover Accepted",
            OwnerNarrative = string.Empty,
            EngineeringNarrative = "WP-03/B3 reader/writer cutover accepted after exact byte-copy and SHA256 verification; legacy sources preserved and demoted by routing.",
            MatrixNarrative = $"WP03 B3 CUTOVER={receipt.Status} RUN={receipt.RunId} ARTIFACTS={receipt.Artifacts.Count} SOURCE_PRESERVED={receipt.SourcePreserved}"
        });
    }

    /// <summary>
    /// Inspects the current disk state of every planned artifact at call time, not the state at the
    /// moment of failure, and pairs it with the stage recorded by the last SetDiagnosticContext
    /// call.
    /// </summary>
    public static void WriteFailureDiagnostic(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        string? diagnosticDirectory = Path.GetDirectoryName(FailureDiagnosticPath);

        if (string.IsNullOrWhiteSpace(diagnosticDirectory))
        {
            throw new InvalidOperationException("WP-03/B3 diagnostic directory could not be resolved.");
        }

        Directory.CreateDirectory(diagnosticDirectory);

        // ToArray forces every file to be inspected and hashed before the diagnostic record is
        // built. InspectArtifact captures hashing errors rather than throwing them.
        IReadOnlyList<CanonicalTopologyArtifactDiagnostic> artifacts = BuildPlan()
            .Select(InspectArtifact)
            .ToArray();

        CanonicalTopologyCutoverFailureDiagnostic diagnostic = new(
            SchemaVersion: CutoverVersion,
            DiagnosticId: $"B3Q1-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}",
            GeneratedAtUtc: DateTimeOffset.UtcNow,
            CutoverId: CutoverId,
            CutoverVersion: CutoverVersion,
            NonAuthoritativeDiagnostic: true,
            FailureStage: _diagnosticStage,
            FailureArtifactId: _diagnosticArtifactId,
            FailureSourcePath: _diagnosticSourcePath,
            FailureDestinationPath: _diagnosticDestinationPath,
            ReceiptAlreadyExists: File.Exists(ReceiptPath),
            ExceptionChain: FlattenException(exception),
            Artifacts: artifacts);

        // Writing to a uniquely named temporary file and then moving it means readers never see a
        // partly written diagnostic; overwrite true replaces the previous one.
        string temporaryPath = $"{FailureDiagnosticPath}.tmp-{Guid.NewGuid():N}";

        try
        {
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(diagnostic, JsonOptions),
                Encoding.UTF8);

            File.Move(temporaryPath, FailureDiagnosticPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone. Otherwise it is removed
            // best-effort, and deletion errors are swallowed so the original write or move
            // exception still propagates.
            if (File.Exists(temporaryPath))
            {
                try { File.Delete(temporaryPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Passing no spec clears the three artifact fields, so stages that are not about a single
    /// artifact report nulls.
    /// </summary>
    private static void SetDiagnosticContext(
        string stage,
        CanonicalTopologyArtifactSpec? spec = null)
    {
        _diagnosticStage = stage;
        _diagnosticArtifactId = spec?.ArtifactId;
        _diagnosticSourcePath = spec?.SourcePath;
        _diagnosticDestinationPath = spec?.DestinationPath;
    }

    /// <summary>
    /// Reports the relationship between source and destination without throwing on hash failures;
    /// read errors are kept as type-and-message text.
    /// </summary>
    private static CanonicalTopologyArtifactDiagnostic InspectArtifact(
        CanonicalTopologyArtifactSpec spec)
    {
        bool sourceExists = File.Exists(spec.SourcePath);
        bool destinationExists = File.Exists(spec.DestinationPath);

        string? sourceSha = null;
        string? destinationSha = null;
        string? sourceError = null;
        string? destinationError = null;

        if (sourceExists)
        {
            try
            {
                sourceSha = Sha256File(spec.SourcePath);
            }
            catch (Exception ex)
            {
                sourceError = $"{ex.GetType().FullName}: {ex.Message}";
            }
        }

        if (destinationExists)
        {
            try
            {
                destinationSha = Sha256File(spec.DestinationPath);
            }
            catch (Exception ex)
            {
                destinationError = $"{ex.GetType().FullName}: {ex.Message}";
            }
        }

        // Presence is classified before errors. A read error therefore shows as READ_OR_HASH_ERROR
        // only when both files exist. For example, a present source that fails to hash, with no
        // destination, is still SOURCE_ONLY_READY_TO_COPY, with SourceReadError set.
        string state;

        if (!sourceExists && !destinationExists)
        {
            state = "NEITHER_PRESENT";
        }
        else if (sourceExists && !destinationExists)
        {
            state = "SOURCE_ONLY_READY_TO_COPY";
        }
        else if (!sourceExists && destinationExists)
        {
            // This is the same case for which CopyAndVerify throws its reconciliation-required
            // conflict.
            state = "DESTINATION_ONLY_CONFLICT_NO_ACCEPTED_RECEIPT";
        }
        else if (sourceError is not null || destinationError is not null)
        {
            state = "READ_OR_HASH_ERROR";
        }
        else if (sourceSha is not null &&
                 destinationSha is not null &&
                 FixedDigestEquals(sourceSha, destinationSha))
        {
            state = "IDENTICAL_SOURCE_DESTINATION";
        }
        else
        {
            // Reached only when both files exist and both hashed without error, so it means the
            // digests differ.
            state = "SOURCE_DESTINATION_HASH_MISMATCH_CONFLICT";
        }

        return new CanonicalTopologyArtifactDiagnostic(
            ArtifactId: spec.ArtifactId,
            SourcePath: spec.SourcePath,
            DestinationPath: spec.DestinationPath,
            DestinationTerritory: spec.DestinationTerritory,
            SourcePresent: sourceExists,
            DestinationPresent: destinationExists,
            SourceSha256: sourceSha,
            DestinationSha256: destinationSha,
            SourceReadError: sourceError,
            DestinationReadError: destinationError,
            Relationship: state);
    }

    /// <summary>
    /// Walks InnerException from the outermost exception inward, one entry per level. FullName
    /// falls back to Name when it is null.
    /// </summary>
    private static IReadOnlyList<CanonicalTopologyExceptionDiagnostic> FlattenException(
        Exception exception)
    {
        List<CanonicalTopologyExceptionDiagnostic> chain = new();
        Exception? current = exception;

        while (current is not null)
        {
            chain.Add(new CanonicalTopologyExceptionDiagnostic(
                ExceptionType: current.GetType().FullName ?? current.GetType().Name,
                Message: current.Message,
                HResult: current.HResult));

            current = current.InnerException;
        }

        return chain;
    }

    /// <summary>
    /// A fixed plan of twelve specs; array order is the copy order in EnsureAccepted and the entry
    /// order in diagnostics. Each file keeps its name and moves from the Session or Systory
    /// directories into a protected territory. The .tmp companions of the state files are migrated
    /// as well.
    /// </summary>
    private static IReadOnlyList<CanonicalTopologyArtifactSpec> BuildPlan() => new[]
    {
        Spec(
            "STATE-OPERATIONAL",
            Path.Combine(RuntimePaths.Session, "evbedex-operational-state.json"),
            Path.Combine(RuntimePaths.StateContinuity, "evbedex-operational-state.json"),
            "State/Continuity"),

        Spec(
            "STATE-OPERATIONAL-TEMP",
            Path.Combine(RuntimePaths.Session, "evbedex-operational-state.json.tmp"),
            Path.Combine(RuntimePaths.StateContinuity, "evbedex-operational-state.json.tmp"),
            "State/Continuity"),

        Spec(
            "STATE-MISSION-SNAPSHOT",
            Path.Combine(RuntimePaths.Session, "evbedex-mission-snapshot.json"),
            Path.Combine(RuntimePaths.StateMissions, "evbedex-mission-snapshot.json"),
            "State/Missions"),

        Spec(
            "STATE-MISSION-SNAPSHOT-TEMP",
            Path.Combine(RuntimePaths.Session, "evbedex-mission-snapshot.json.tmp"),
            Path.Combine(RuntimePaths.StateMissions, "evbedex-mission-snapshot.json.tmp"),
            "State/Missions"),

        Spec(
            "STATE-MISSION-MEMORY",
            Path.Combine(RuntimePaths.Session, "evbedex-mission-memory.json"),
            Path.Combine(RuntimePaths.StateMissions, "evbedex-mission-memory.json"),
            "State/Missions"),

        Spec(
            "STATE-MISSION-MEMORY-TEMP",
            Path.Combine(RuntimePaths.Session, "evbedex-mission-memory.json.tmp"),
            Path.Combine(RuntimePaths.StateMissions, "evbedex-mission-memory.json.tmp"),
            "State/Missions"),

        Spec(
            "SYSTORY-MISSION-LEDGER",
            Path.Combine(RuntimePaths.Systory, "evbedex-mission-ledger.jsonl"),
            Path.Combine(RuntimePaths.ProtectedSystory, "evbedex-mission-ledger.jsonl"),
            "SYSTORY"),

        Spec(
            "SYSTORY-REALITY-MEMORY",
            Path.Combine(RuntimePaths.Systory, "evbedex-reality-memory.jsonl"),
            Path.Combine(RuntimePaths.ProtectedSystory, "evbedex-reality-memory.jsonl"),
            "SYSTORY"),

        Spec(
            "SYSTORY-ENGINEERING-EVENTS",
            Path.Combine(RuntimePaths.Systory, "engineering-events.jsonl"),
            Path.Combine(RuntimePaths.ProtectedSystory, "engineering-events.jsonl"),
            "SYSTORY"),

        Spec(
            "EVIDENCE-WIE-WINDOW-IDENTITY",
            Path.Combine(RuntimePaths.Systory, "window-identity.jsonl"),
            Path.Combine(RuntimePaths.EvidenceWie, "window-identity.jsonl"),
            "Evidence/WIE"),

        Spec(
            "SENSORY-NETWORK-DIAGNOSTICS",
            Path.Combine(RuntimePaths.Session, "EvbedexNetworkDiagnostics.jsonl"),
            Path.Combine(RuntimePaths.SensoryOperational, "EvbedexNetworkDiagnostics.jsonl"),
            "Sensory/Operational"),

        Spec(
            "EVIDENCE-NETWORK-ISOLATION-STATE",
            Path.Combine(RuntimePaths.Session, "ProvisioningNetworkAdapterState.json"),
            Path.Combine(RuntimePaths.EvidenceNetwork, "ProvisioningNetworkAdapterState.json"),
            "Evidence/Network")
    };

    /// <summary>
    /// Positional shorthand that keeps the plan table compact; the argument order must match the
    /// record's constructor.
    /// </summary>
    private static CanonicalTopologyArtifactSpec Spec(
        string artifactId,
        string sourcePath,
        string destinationPath,
        string destinationTerritory) =>
        new(artifactId, sourcePath, destinationPath, destinationTerritory);

    /// <summary>
    /// Works as a decision table. No source and no destination records NO_SOURCE_NO_COPY. No source
    /// with a destination throws. Both present is accepted only if the files are byte-identical.
    /// Source only is copied. Every copied or accepted file is then re-verified.
    /// </summary>
    private static CanonicalTopologyArtifactObservation CopyAndVerify(
        CanonicalTopologyArtifactSpec spec)
    {
        bool sourceExists = File.Exists(spec.SourcePath);
        bool destinationExists = File.Exists(spec.DestinationPath);

        if (!sourceExists)
        {
            if (destinationExists)
            {
                throw new InvalidOperationException(
                    $"WP-03/B3 cutover conflict for {spec.ArtifactId}: canonical destination exists before an accepted receipt while the registered legacy source is absent. Explicit reconciliation is required.");
            }

            return new CanonicalTopologyArtifactObservation(
                spec.ArtifactId,
                spec.SourcePath,
                spec.DestinationPath,
                spec.DestinationTerritory,
                SourcePresent: false,
                SourceSha256: null,
                DestinationSha256AtCutover: null,
                Disposition: "NO_SOURCE_NO_COPY",
                SourcePreserved: true);
        }

        // The source hash taken here is the reference for all three later comparisons: preexisting
        // destination, post-copy destination and source preservation.
        string sourceSha = Sha256File(spec.SourcePath);
        string? destinationDirectory = Path.GetDirectoryName(spec.DestinationPath);

        // Territory directories are never created here; they are expected from the skeleton check.
        // A missing one stops the cutover.
        if (string.IsNullOrWhiteSpace(destinationDirectory) || !Directory.Exists(destinationDirectory))
        {
            throw new DirectoryNotFoundException(
                $"Canonical destination territory is missing for {spec.ArtifactId}: {destinationDirectory}");
        }

        string action;

        if (destinationExists)
        {
            // An existing destination is accepted only if its bytes match the source; any
            // difference throws instead of choosing one side.
            string destinationShaBeforeCopy = Sha256File(spec.DestinationPath);

            if (!FixedDigestEquals(sourceSha, destinationShaBeforeCopy))
            {
                throw new InvalidOperationException(
                    $"WP-03/B3 cutover collision for {spec.ArtifactId}: source and canonical destination differ. Neither timestamp nor recency may choose authority.");
            }

            action = "IDENTICAL_PREEXISTING_DESTINATION";
        }
        else
        {
            CopyWriteThrough(spec.SourcePath, spec.DestinationPath);
            action = "COPIED_EXACT_BYTES";
        }

        // The destination is re-hashed on both paths, so an identical preexisting file is also
        // confirmed again just before the receipt records it.
        string destinationSha = Sha256File(spec.DestinationPath);

        if (!FixedDigestEquals(sourceSha, destinationSha))
        {
            throw new IOException(
                $"WP-03/B3 post-copy integrity verification failed for {spec.ArtifactId}.");
        }

        // The source is opened with ReadWrite sharing, so another process could change it during
        // the copy. Re-hashing detects that, and the receipt's SourcePreserved claim depends on
        // this check.
        string sourceShaAfter = Sha256File(spec.SourcePath);

        if (!FixedDigestEquals(sourceSha, sourceShaAfter))
        {
            throw new IOException(
                $"WP-03/B3 source preservation verification failed for {spec.ArtifactId}.");
        }

        return new CanonicalTopologyArtifactObservation(
            spec.ArtifactId,
            spec.SourcePath,
            spec.DestinationPath,
            spec.DestinationTerritory,
            SourcePresent: true,
            SourceSha256: sourceSha,
            DestinationSha256AtCutover: destinationSha,
            Disposition: action,
            SourcePreserved: true);
    }

    /// <summary>
    /// The temporary file sits in the destination directory, so the final move is a rename on the
    /// same volume. CreateNew makes the copy fail rather than reuse an existing file of the same
    /// name.
    /// </summary>
    private static void CopyWriteThrough(string sourcePath, string destinationPath)
    {
        string temporaryDestination = destinationPath + $".migration-{Guid.NewGuid():N}.tmp";

        try
        {
            // ReadWrite and Delete sharing let other holders keep the legacy file open while it is
            // copied.
            using (FileStream source = new(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (FileStream destination = new(
                       temporaryDestination,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.Read,
                       bufferSize: 64 * 1024,
                       options: FileOptions.WriteThrough))
            {
                // WriteThrough together with a flush to disk makes sure the bytes are on disk
                // before the rename makes the destination visible.
                source.CopyTo(destination);
                destination.Flush(flushToDisk: true);
            }

            // Overwrite false makes the move throw if the destination appeared after the existence
            // check, so a file that arrived concurrently is never replaced.
            File.Move(temporaryDestination, destinationPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporaryDestination))
            {
                try { File.Delete(temporaryDestination); } catch { }
            }
        }
    }

    /// <summary>
    /// Checks the directories in array order and reports only the first missing one; nothing is
    /// created. ForensicsReset and Migration are required even though no artifact is copied into
    /// them.
    /// </summary>
    private static void DemandProtectedSkeleton()
    {
        string[] required =
        {
            RuntimePaths.ProtectedRoot,
            RuntimePaths.StateContinuity,
            RuntimePaths.StateMissions,
            RuntimePaths.ProtectedSystory,
            RuntimePaths.EvidenceWie,
            RuntimePaths.EvidenceNetwork,
            RuntimePaths.SensoryOperational,
            RuntimePaths.ForensicsReset,
            RuntimePaths.Migration
        };

        string? missing = required.FirstOrDefault(path => !Directory.Exists(path));

        if (missing is not null)
        {
            throw new InvalidOperationException(
                $"WP-03/B3 protected topology cutover is not admitted because the pre-qualified canonical skeleton is missing: {missing}");
        }
    }

    /// <summary>
    /// A JSON "null" document and malformed JSON both become InvalidOperationException. File I/O
    /// errors propagate unchanged.
    /// </summary>
    private static CanonicalTopologyCutoverReceipt ReadReceipt()
    {
        try
        {
            string json = File.ReadAllText(ReceiptPath);
            return JsonSerializer.Deserialize<CanonicalTopologyCutoverReceipt>(json, JsonOptions)
                   ?? throw new InvalidOperationException("WP-03/B3 cutover receipt is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "WP-03/B3 cutover receipt is corrupt; legacy fallback is prohibited.",
                ex);
        }
    }

    /// <summary>
    /// Only the id, version, status and SourcePreserved are checked; the artifact list and the
    /// other receipt fields are accepted as they are.
    /// </summary>
    private static void ValidateAcceptedReceipt(CanonicalTopologyCutoverReceipt receipt)
    {
        if (!string.Equals(receipt.CutoverId, CutoverId, StringComparison.Ordinal) ||
            !string.Equals(receipt.CutoverVersion, CutoverVersion, StringComparison.Ordinal) ||
            !string.Equals(receipt.Status, AcceptedStatus, StringComparison.Ordinal) ||
            !receipt.SourcePreserved)
        {
            throw new InvalidOperationException(
                "WP-03/B3 cutover receipt does not represent the accepted canonical topology contract.");
        }
    }

    /// <summary>
    /// Creates only the receipt's own directory; its parent, Migration, must already exist because
    /// the skeleton check ran first.
    /// </summary>
    private static void WriteReceiptImmutable(CanonicalTopologyCutoverReceipt receipt)
    {
        string? receiptDirectory = Path.GetDirectoryName(ReceiptPath);

        if (string.IsNullOrWhiteSpace(receiptDirectory))
        {
            throw new InvalidOperationException("WP-03/B3 receipt directory could not be resolved.");
        }

        Directory.CreateDirectory(receiptDirectory);

        string json = JsonSerializer.Serialize(receipt, JsonOptions);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        string temp = ReceiptPath + $".tmp-{Guid.NewGuid():N}";

        try
        {
            using (FileStream stream = new(
                       temp,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.Read,
                       bufferSize: 16 * 1024,
                       options: FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // Overwrite false makes the move throw if a receipt already exists at the path, so an
            // existing receipt file is never replaced.
            File.Move(temp, ReceiptPath, overwrite: false);
        }
        finally
        {
            if (File.Exists(temp))
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters. Other processes may keep the file open, even for
    /// writing, while it is hashed.
    /// </summary>
    private static string Sha256File(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        byte[] hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Uppercasing both strings makes hex case irrelevant: "ab12" and "AB12" compare equal. Strings
    /// of different length, or empty ones, return false before the fixed-time byte comparison.
    /// </summary>
    private static bool FixedDigestEquals(string left, string right)
    {
        if (left.Length != right.Length || left.Length == 0)
        {
            return false;
        }

        byte[] leftBytes = Encoding.ASCII.GetBytes(left.ToUpperInvariant());
        byte[] rightBytes = Encoding.ASCII.GetBytes(right.ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. The converter writes
    /// enums as their names instead of numbers.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
