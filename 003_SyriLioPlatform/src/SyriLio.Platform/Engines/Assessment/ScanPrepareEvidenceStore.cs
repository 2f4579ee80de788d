/*
 * Commits an accepted Scan / Prepare run to disk as a chain of JSON evidence files, and later
 * checks that chain against operational state. CommitAcceptedAsync first validates the inputs, the
 * active mission and the acceptance contract, and confirms that the ADE acquisition, DDI plan and
 * Driver Truth snapshot all link to each other. It then writes a snapshot file and builds SHA-256
 * references to it and to four specialist files that must already exist. Next it writes a verdict
 * that lists those references, then a bookmark that points at the verdict and carries a hash of
 * its own content, and only then records the verdict and bookmark ids in the operational state
 * store. VerifyAcceptedBookmark reads those ids back, rehydrates the bookmark and verdict, and
 * checks them against the same fixed identities the commit wrote.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriLio.Platform.CanonicalArchitecture.Contracts;
using SyriLio.Platform.CanonicalArchitecture.Evidence;
using SyriLio.Platform.Evbedex.AssuredDriver.Acquisition.Models;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.Continuity;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Engines.Assessment;

/// <summary>
/// Written once per commit into the mission's ScanPrepare folder, named by EvidenceId. The four
/// Guid fields hold the ids of the Driver Truth, DDI and ADE files it is committed with.
/// </summary>
public sealed record ScanPrepareEvidenceSnapshot(
    string EvidenceId,
    string MissionId,
    DateTimeOffset CreatedUtc,
    ProvisioningAssessmentResult Assessment,
    WlanConnectionIntent ScanWlanIntentBaseline,
    bool PreProvisionRestartRequired,
    Guid DriverTruthSnapshotId,
    Guid DdiPlanId,
    Guid AdeAcquisitionId,
    Guid AdeDependencyGraphId);

/// <summary>
/// Canonical accepted-evidence committer for the completed Scan / Prepare successor.
/// It persists reference-grade immutable evidence, evaluates canonical sealability,
/// emits the Scan-owned predecessor verdict, and creates the legal mission bookmark.
/// </summary>
public sealed class ScanPrepareEvidenceStore
{
    /// <summary>
    /// Shared by WriteImmutableJson and HashCanonical. Any change to these options changes both the
    /// bytes written and the bookmark integrity hashes computed from them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public async Task<ScanPrepareEvidenceCommit> CommitAcceptedAsync(
        ProvisioningAssessmentResult assessment,
        EvbedexOperationalStateStore operationalStateStore,
        AssuredDriverDiscoverySnapshot driverTruth,
        DriverDependencyPlan ddiPlan,
        AdeAcquisitionSnapshot adeAcquisition,
        CancellationToken cancellationToken = default)
    {
        // All five inputs are dereferenced below, so a null one fails here before anything is
        // written.
        ArgumentNullException.ThrowIfNull(assessment);
        ArgumentNullException.ThrowIfNull(operationalStateStore);
        ArgumentNullException.ThrowIfNull(driverTruth);
        ArgumentNullException.ThrowIfNull(ddiPlan);
        ArgumentNullException.ThrowIfNull(adeAcquisition);

        var state = operationalStateStore.State;
        // The mission id names both the ScanPrepare and the Missions folders, after passing
        // through SafeSegment.
        var missionId = state.ActiveMissionId
            ?? throw new InvalidOperationException("Scan / Prepare evidence commit requires an active mission identity.");

        // requireBookmark is false because the bookmark does not exist yet; this method creates it
        // further down.
        var acceptance = ScanPrepareAcceptanceContract.Evaluate(
            assessment,
            state,
            requireBookmark: false);
        if (!acceptance.SuccessorEligible)
        {
            throw new InvalidOperationException(
                "Scan / Prepare evidence cannot be committed before its canonical acceptance contract is satisfied. "
                + acceptance.Summary);
        }

        // Anti-chimera guard: the specialist evidence must chain to the Driver Truth
        // snapshot and DDI plan that this Scan run accepted.
        if (ddiPlan.DriverTruthSnapshotId != driverTruth.SnapshotId)
        {
            throw new InvalidOperationException(
                "DDI plan does not reference the Driver Truth snapshot accepted by this Scan run.");
        }

        // Together with the check above this forms the chain ADE acquisition to DDI plan to Driver
        // Truth snapshot. The ADE graph is only reached through adeAcquisition.DependencyGraph.
        if (adeAcquisition.DdiPlanId != ddiPlan.PlanId)
        {
            throw new InvalidOperationException(
                "ADE acquisition does not reference the DDI plan accepted by this Scan run.");
        }

        // No sealed-ready policy, no evidence.
        CanonicalEvidenceSecurityPolicy.DemandEvidenceSealReady();

        var evidenceRoot = ScanEvidenceRoot(missionId);
        // CreateDirectory does nothing if the folder already exists, so a second commit for the
        // same mission reuses it.
        Directory.CreateDirectory(evidenceRoot);

        // One correlation id is shared by the snapshot reference, all four specialist references
        // and the verdict, and it reaches the bookmark through verdict.CorrelationId.
        var scanProducerCorrelationId = $"SCAN-PREPARE-{Guid.NewGuid():N}";
        var snapshotEvidenceId = $"SCAN-EVIDENCE-{Guid.NewGuid():N}";
        var snapshot = new ScanPrepareEvidenceSnapshot(
            snapshotEvidenceId,
            missionId,
            DateTimeOffset.UtcNow,
            assessment,
            state.ScanWlanIntentBaseline,
            state.PreProvisionRestartRequired,
            driverTruth.SnapshotId,
            ddiPlan.PlanId,
            adeAcquisition.AcquisitionId,
            adeAcquisition.DependencyGraph.GraphId);

        // The file name comes from a fresh Guid. If the file already exists, WriteImmutableJson
        // throws instead of overwriting it.
        var snapshotPath = Path.Combine(evidenceRoot, snapshotEvidenceId + ".json");
        WriteImmutableJson(snapshotPath, snapshot);

        // The snapshot reference is built after the write because BuildReference hashes the file's
        // bytes on disk. The list keeps the order SCAN, DRIVER-TRUTH, DDI, ADE, ADE-GRAPH.
        var evidence = new List<AcceptedEvidenceReference>
        {
            BuildReference(
                evidenceNamespace: "SCAN",
                evidenceId: snapshotEvidenceId,
                evidenceClass: "SCAN_PREPARE_EVIDENCE",
                schemaName: nameof(ScanPrepareEvidenceSnapshot),
                schemaVersion: "1.0",
                producerAuthority: "ENG-002",
                producedUtc: snapshot.CreatedUtc,
                correlationId: scanProducerCorrelationId,
                path: snapshotPath)
        };

        // Each specialist file is looked up only at its History path. A missing file throws, which
        // aborts the commit after the snapshot file has already been written and before any
        // verdict exists.
        AddSpecialistReferenceIfPresent(
            evidence,
            evidenceNamespace: "DRIVER-TRUTH",
            evidenceId: driverTruth.SnapshotId.ToString("N"),
            evidenceClass: "DRIVER_TRUTH_SNAPSHOT",
            schemaName: nameof(AssuredDriverDiscoverySnapshot),
            schemaVersion: "1.0",
            producerAuthority: "ENG-012",
            producedUtc: driverTruth.TimestampUtc,
            correlationId: scanProducerCorrelationId,
            path: ResolveDriverTruthPath(driverTruth.SnapshotId));

        AddSpecialistReferenceIfPresent(
            evidence,
            evidenceNamespace: "DDI",
            evidenceId: ddiPlan.PlanId.ToString("N"),
            evidenceClass: "DDI_PLAN",
            schemaName: nameof(DriverDependencyPlan),
            schemaVersion: "1.0",
            producerAuthority: "ENG-013",
            producedUtc: ddiPlan.TimestampUtc,
            correlationId: scanProducerCorrelationId,
            path: ResolveDdiPath(ddiPlan.PlanId));

        AddSpecialistReferenceIfPresent(
            evidence,
            evidenceNamespace: "ADE",
            evidenceId: adeAcquisition.AcquisitionId.ToString("N"),
            evidenceClass: "ADE_ACQUISITION",
            schemaName: nameof(AdeAcquisitionSnapshot),
            schemaVersion: "1.0",
            producerAuthority: "ENG-012",
            producedUtc: adeAcquisition.TimestampUtc,
            correlationId: scanProducerCorrelationId,
            path: ResolveAdeAcquisitionPath(adeAcquisition.AcquisitionId));

        // The schema name here is a literal string rather than a nameof, and the graph id and
        // timestamp come from the nested DependencyGraph.
        AddSpecialistReferenceIfPresent(
            evidence,
            evidenceNamespace: "ADE-GRAPH",
            evidenceId: adeAcquisition.DependencyGraph.GraphId.ToString("N"),
            evidenceClass: "ADE_DEPENDENCY_GRAPH",
            schemaName: "DependencyGraph",
            schemaVersion: "1.0",
            producerAuthority: "ENG-012",
            producedUtc: adeAcquisition.DependencyGraph.TimestampUtc,
            correlationId: scanProducerCorrelationId,
            path: ResolveAdeGraphPath(adeAcquisition.DependencyGraph.GraphId));

        // Verdicts and bookmarks live under Missions/<mission>, apart from the ScanPrepare
        // evidence root.
        var acceptanceRoot = MissionAcceptanceRoot(missionId);
        var verdictsRoot = Path.Combine(acceptanceRoot, "Verdicts");
        var bookmarksRoot = Path.Combine(acceptanceRoot, "Bookmarks");
        Directory.CreateDirectory(verdictsRoot);
        Directory.CreateDirectory(bookmarksRoot);

        var verdictId = $"SCAN-VERDICT-{Guid.NewGuid():N}";
        var verdictPath = Path.Combine(verdictsRoot, verdictId + ".json");
        var verdictTime = DateTimeOffset.UtcNow;
        // The literals SCAN-PREPARE-ACCEPTANCE, 1.0, SC-0330, Verified and AG-0010 are the exact
        // values VerifyAcceptedBookmark later compares with ordinal equality, so the two places
        // must change together.
        var verdict = new AcceptanceVerdict(
            verdictId,
            "SCAN-PREPARE-ACCEPTANCE",
            "1.0",
            missionId,
            "SC-0330",
            "ENG-002",
            verdictTime,
            AcceptanceOutcome.Verified,
            evidence,
            ProtectedPersistenceIdentity(verdictPath),
            null,
            "AG-0010",
            scanProducerCorrelationId,
            state.BootCount);
        // The verdict has to be on disk before verdictHash, because that hash is read from the
        // written file and not from the object.
        WriteImmutableJson(verdictPath, verdict);

        var bookmarkId = $"MISSION-BOOKMARK-{Guid.NewGuid():N}";
        var bookmarkPath = Path.Combine(bookmarksRoot, bookmarkId + ".json");
        var verdictLocator = MissionEvidenceBookmarkRehydrator.BuildProtectedLocator(
            verdictPath,
            "ACCEPTANCE_VERDICT");
        // Convert.ToHexString gives uppercase hex, so the value looks like "SHA256:" followed by
        // 64 uppercase hex characters.
        var verdictHash = "SHA256:" + Sha256File(verdictPath);
        // BookmarkIntegrityIdentity is left empty so the hash below covers every other field. The
        // remaining accepted fields are copied from the verdict so the bookmark and verdict agree.
        var bookmarkWithoutIntegrity = new MissionEvidenceBookmark(
            bookmarkId,
            "2.0",
            missionId,
            "SC-0330",
            DateTimeOffset.UtcNow,
            AcceptanceVerdictIds: [verdictId],
            EvidenceReferences: evidence,
            BookmarkIntegrityIdentity: string.Empty,
            AcceptedVerdictIdentity: verdictId,
            AcceptedVerdictLocator: verdictLocator,
            AcceptedVerdictIntegrityIdentity: verdictHash,
            AcceptanceContractId: verdict.AcceptanceContractId,
            AcceptanceContractVersion: verdict.AcceptanceContractVersion,
            AcceptedUtc: verdict.AdjudicatedUtc,
            AcceptedBootNumber: verdict.BootNumber,
            CorrelationId: verdict.CorrelationId,
            AuthorizedSuccessorIdentity: verdict.LegalSuccessorIdentity);

        // The hash is taken over the JSON of the bookmark with an empty integrity field.
        // Reproducing it means blanking that field and serialising with the same JsonOptions.
        var bookmarkIntegrity = "SHA256:" + HashCanonical(bookmarkWithoutIntegrity);
        var bookmark = bookmarkWithoutIntegrity with
        {
            BookmarkIntegrityIdentity = bookmarkIntegrity
        };
        // The bookmark is written last among the files, after the verdict it points to.
        WriteImmutableJson(bookmarkPath, bookmark);

        // State is updated only after all files are written, so a throw anywhere above leaves the
        // operational state without these ids.
        await operationalStateStore.RecordScanPrepareAcceptanceAsync(
            verdictId,
            bookmarkId,
            cancellationToken);

        return new ScanPrepareEvidenceCommit(verdict, bookmark, snapshotPath, verdictPath, bookmarkPath);
    }

    /// <summary>
    /// Incomplete state or a failed rehydration returns false with a detail message instead of
    /// throwing.
    /// </summary>
    public ScanPrepareBookmarkVerification VerifyAcceptedBookmark(EvbedexOperationalState state)
    {
        if (!state.ScanPrepareAccepted
            || string.IsNullOrWhiteSpace(state.ActiveMissionId)
            || string.IsNullOrWhiteSpace(state.MissionEvidenceBookmarkId)
            || string.IsNullOrWhiteSpace(state.ScanPrepareAcceptanceVerdictId))
        {
            return new ScanPrepareBookmarkVerification(
                false,
                "Scan / Prepare acceptance state is incomplete.");
        }

        // The rehydrator is given only the mission and bookmark ids. When it fails, its Detail
        // text is passed through unchanged.
        var rehydrated = new MissionEvidenceBookmarkRehydrator().Rehydrate(
            state.ActiveMissionId,
            state.MissionEvidenceBookmarkId);
        if (!rehydrated.Verified
            || rehydrated.Bookmark is null
            || rehydrated.AcceptedVerdict is null)
        {
            return new ScanPrepareBookmarkVerification(false, rehydrated.Detail);
        }

        var bookmark = rehydrated.Bookmark;
        var verdict = rehydrated.AcceptedVerdict;
        // These checks match the values CommitAcceptedAsync writes, and they also require the
        // verdict id to equal the one stored in state. Because every comparison is ordinal,
        // "sc-0330" would fail.
        if (!string.Equals(
                bookmark.PredecessorActionIdentity,
                "SC-0330",
                StringComparison.Ordinal)
            || !string.Equals(
                verdict.ActionIdentity,
                "SC-0330",
                StringComparison.Ordinal)
            || !string.Equals(
                verdict.VerdictId,
                state.ScanPrepareAcceptanceVerdictId,
                StringComparison.Ordinal)
            || !string.Equals(
                verdict.AcceptanceContractId,
                "SCAN-PREPARE-ACCEPTANCE",
                StringComparison.Ordinal)
            || !string.Equals(
                verdict.AcceptanceContractVersion,
                "1.0",
                StringComparison.Ordinal)
            || verdict.Outcome != AcceptanceOutcome.Verified
            || !string.Equals(
                verdict.LegalSuccessorIdentity,
                "AG-0010",
                StringComparison.Ordinal))
        {
            return new ScanPrepareBookmarkVerification(
                false,
                "Stored Scan / Prepare bookmark does not match the canonical predecessor acceptance contract.");
        }

        // On success the rehydrator's detail is returned as the message.
        return new ScanPrepareBookmarkVerification(true, rehydrated.Detail);
    }

    /// <summary>
    /// A missing file throws FileNotFoundException rather than being skipped. The id is placed in
    /// the message and the path in FileName.
    /// </summary>
    private static void AddSpecialistReferenceIfPresent(
        List<AcceptedEvidenceReference> references,
        string evidenceNamespace,
        string evidenceId,
        string evidenceClass,
        string schemaName,
        string schemaVersion,
        string producerAuthority,
        DateTime producedUtc,
        string correlationId,
        string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Mission-accepted specialist evidence is not retrievable by immutable identity: " + evidenceId,
                path);
        }

        // SpecifyKind relabels the value as UTC without converting it. For example, 10:00 with
        // Kind Local becomes 10:00+00:00, keeping the same clock reading.
        references.Add(BuildReference(
            evidenceNamespace,
            evidenceId,
            evidenceClass,
            schemaName,
            schemaVersion,
            producerAuthority,
            new DateTimeOffset(DateTime.SpecifyKind(producedUtc, DateTimeKind.Utc)),
            correlationId,
            path));
    }

    /// <summary>
    /// Hashes the raw file bytes and wraps the hash in an EvidenceIdentity tagged SHA256 /
    /// RAW_FILE_BYTES / 1.0. Only the SCAN namespace takes the BindAlreadyProtected path; every
    /// other namespace goes through Adopt.
    /// </summary>
    private static AcceptedEvidenceReference BuildReference(
        string evidenceNamespace,
        string evidenceId,
        string evidenceClass,
        string schemaName,
        string schemaVersion,
        string producerAuthority,
        DateTimeOffset producedUtc,
        string correlationId,
        string path)
    {
        var sha256 = Sha256File(path);
        var identity = new EvidenceIdentity(
            evidenceNamespace,
            evidenceId,
            evidenceClass,
            schemaName,
            schemaVersion,
            producerAuthority,
            producedUtc,
            correlationId,
            new IntegrityIdentity(
                "SHA256",
                sha256,
                "RAW_FILE_BYTES",
                "1.0"));

        // Scan/Prepare evidence was written under the sealed-ready policy demanded
        // above, so it binds its already-protected source. Specialist evidence is
        // adopted by the canonical adopter.
        return string.Equals(evidenceNamespace, "SCAN", StringComparison.Ordinal)
            ? CanonicalAcceptedEvidenceAdopter.BindAlreadyProtected(identity, path, "EVIDENCE_ACCEPTANCE")
            : CanonicalAcceptedEvidenceAdopter.Adopt(identity, path);
    }

    /// <summary>
    /// Runs the policy check on the verdict path, then returns that path relative to the protected
    /// root. For example, root C:\P and path C:\P\A\v.json give "EVBEDEX_PROTECTED_ROOT:A\v.json".
    /// </summary>
    private static string ProtectedPersistenceIdentity(string path)
    {
        CanonicalEvidenceSecurityPolicy.DemandNewAcceptedEvidencePath(path);
        var protectedRoot = Path.GetFullPath(RuntimePaths.ProtectedRoot);
        var fullPath = Path.GetFullPath(path);
        return "EVBEDEX_PROTECTED_ROOT:" + Path.GetRelativePath(protectedRoot, fullPath);
    }

    /// <summary>
    /// Holds snapshot files only. Verdicts and bookmarks go under MissionAcceptanceRoot.
    /// </summary>
    private static string ScanEvidenceRoot(string missionId)
        => Path.Combine(RuntimePaths.EvidenceAcceptance, "ScanPrepare", SafeSegment(missionId));

    private static string MissionAcceptanceRoot(string missionId)
        => Path.Combine(RuntimePaths.EvidenceAcceptance, "Missions", SafeSegment(missionId));

    /// <summary>
    /// The id is formatted with "N", meaning 32 hex digits and no hyphens, the same form used for
    /// evidenceId in the references.
    /// </summary>
    private static string ResolveDriverTruthPath(Guid id)
        => Path.Combine(
            RuntimePaths.DriverTruthSnapshots,
            "History",
            $"DriverTruth_{id:N}.json");

    private static string ResolveDdiPath(Guid id)
        => Path.Combine(
            RuntimePaths.DdiSnapshots,
            "History",
            $"DDI_{id:N}.json");

    /// <summary>
    /// The acquisition and graph files share one ADE Acquisition/History folder and differ only by
    /// file prefix.
    /// </summary>
    private static string ResolveAdeAcquisitionPath(Guid id)
        => Path.Combine(
            RuntimePaths.Snapshots,
            "ADE Acquisition",
            "History",
            $"ADE_Acquisition_{id:N}.json");

    private static string ResolveAdeGraphPath(Guid id)
        => Path.Combine(
            RuntimePaths.Snapshots,
            "ADE Acquisition",
            "History",
            $"ADE_DependencyGraph_{id:N}.json");

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // The Web defaults give camelCase names. WhenWritingNull leaves null members out, and the
        // string enum converter writes AcceptanceOutcome as its name.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Refuses to overwrite an existing path, which keeps every evidence file write-once.
    /// </summary>
    private static void WriteImmutableJson<T>(string path, T value)
    {
        if (File.Exists(path))
            throw new IOException("Immutable mission evidence already exists: " + path);

        // UTF8Encoding(false) writes no byte-order mark, so the file bytes that Sha256File hashes
        // start directly with the JSON.
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false));
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the serialised value and returns uppercase hex, the same format as
    /// Sha256File.
    /// </summary>
    private static string HashCanonical<T>(T value)
    {
        var json = JsonSerializer.Serialize(value, JsonOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Trims the value and replaces every character that is invalid in a file name with '_'. For
    /// example, " M/1 " becomes "M_1", since '/' is invalid on every platform.
    /// </summary>
    private static string SafeSegment(string value)
    {
        var result = value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            result = result.Replace(c, '_');
        return result;
    }
}
