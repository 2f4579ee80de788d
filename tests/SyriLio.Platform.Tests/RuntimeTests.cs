/*
 * Covers startup of the on-disk runtime tree and its move to a canonical layout.
 * RuntimeDirectoryInitializer creates the required directories and imports legacy files once.
 * CanonicalTopologyCutoverCoordinator refuses to cut over until the canonical skeleton exists and
 * no destination differs from its source, and can write a JSON failure diagnostic. On success it
 * copies artifacts byte for byte and issues a receipt that later calls return again.
 * CanonicalSkeletonTests drive CanonicalDirectoryInitializer through in-memory file system and ACL
 * fakes, so creation, qualification and rollback run without touching disk or real permissions.
 */
using System.Security.Principal;
using System.Text.Json;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Tests;

[Collection("Runtime tree")]
public sealed class RuntimeTests
{
    [Fact]
    public void StartCreatesTheRuntimeTreeAndImportsLegacyDataOnce()
    {
        TestRuntimeRoot.Reset();
        Directory.CreateDirectory(Path.Combine(RuntimePaths.LegacyGenesisRoot, "Session"));
        File.WriteAllText(Path.Combine(RuntimePaths.LegacyGenesisRoot, "Session", "old.json"), "{}");
        Directory.CreateDirectory(RuntimePaths.LegacyDocumentsVault);
        File.WriteAllText(Path.Combine(RuntimePaths.LegacyDocumentsVault, "driver.inf"), "inf");

        var first = new RuntimeDirectoryInitializer().Initialize();

        Assert.Equal(RuntimePaths.EvbedexRoot, first.RuntimeRoot);
        Assert.True(first.LegacyDetected);
        Assert.True(first.MigrationPerformed);
        Assert.Equal(2, first.ImportedFileCount);
        Assert.True(File.Exists(Path.Combine(RuntimePaths.Session, "old.json")));
        Assert.True(File.Exists(Path.Combine(RuntimePaths.Vault, "driver.inf")));
        Assert.All(RuntimePaths.RequiredDirectories, directory => Assert.True(Directory.Exists(directory), directory));
        // No file matching the write-probe pattern remains in the runtime root after
        // initialization.
        Assert.Empty(Directory.EnumerateFiles(RuntimePaths.EvbedexRoot, ".runtime-write-probe-*"));

        var second = new RuntimeDirectoryInitializer().Initialize();
        Assert.True(second.LegacyDetected);
        Assert.False(second.MigrationPerformed);
        Assert.Equal(0, second.ImportedFileCount);
    }

    [Fact]
    public void StartWithoutLegacyDataImportsNothing()
    {
        TestRuntimeRoot.Reset();

        var result = new RuntimeDirectoryInitializer().Initialize();

        Assert.False(result.LegacyDetected);
        Assert.False(result.MigrationPerformed);
        Assert.False(File.Exists(RuntimePaths.GenesisMigrationMarker));
        Assert.False(File.Exists(RuntimePaths.LegacyImportMarker));
    }

    [Fact]
    public void TopologyCutoverDemandsTheSkeletonRefusesCollisionsAndThenAccepts()
    {
        TestRuntimeRoot.Reset();
        new RuntimeDirectoryInitializer().Initialize();

        var missing = Assert.Throws<InvalidOperationException>(CanonicalTopologyCutoverCoordinator.EnsureAccepted);
        Assert.Contains("canonical skeleton is missing", missing.Message);

        foreach (var directory in RuntimePaths.CanonicalProtectedDirectories)
            Directory.CreateDirectory(directory);
        var legacyState = Path.Combine(RuntimePaths.Session, "evbedex-operational-state.json");
        var canonicalState = Path.Combine(RuntimePaths.StateContinuity, "evbedex-operational-state.json");
        File.WriteAllText(legacyState, "{\"legacy\":true}");
        File.WriteAllText(canonicalState, "{\"other\":true}");

        var collision = Assert.Throws<InvalidOperationException>(CanonicalTopologyCutoverCoordinator.EnsureAccepted);
        Assert.Contains("source and canonical destination differ", collision.Message);
        Assert.False(File.Exists(CanonicalTopologyCutoverCoordinator.ReceiptPath));

        CanonicalTopologyCutoverCoordinator.WriteFailureDiagnostic(collision);
        // JsonDocument holds pooled buffers, so it is disposed as soon as the artifact check is
        // done.
        using (var diagnostic = JsonDocument.Parse(File.ReadAllText(CanonicalTopologyCutoverCoordinator.FailureDiagnosticPath)))
        {
            var artifact = diagnostic.RootElement.GetProperty("artifacts").EnumerateArray()
                .Single(a => a.GetProperty("artifactId").GetString() == "STATE-OPERATIONAL");
            Assert.Equal("SOURCE_DESTINATION_HASH_MISMATCH_CONFLICT", artifact.GetProperty("relationship").GetString());
        }

        // Removing the differing canonical copy leaves the legacy file as the only source, which
        // ends the conflict.
        File.Delete(canonicalState);
        // The ledger is written under Systory and later expected, with identical content, under
        // ProtectedSystory.
        var ledger = Path.Combine(RuntimePaths.Systory, "engineering-events.jsonl");
        File.WriteAllText(ledger, "{}\n");

        var receipt = CanonicalTopologyCutoverCoordinator.EnsureAccepted();

        Assert.Equal(CanonicalTopologyCutoverCoordinator.AcceptedStatus, receipt.Status);
        Assert.True(receipt.PerformedCutoverThisProcess);
        Assert.Equal("{\"legacy\":true}", File.ReadAllText(canonicalState));
        Assert.True(File.Exists(legacyState));
        Assert.Equal("{}\n", File.ReadAllText(Path.Combine(RuntimePaths.ProtectedSystory, "engineering-events.jsonl")));
        Assert.Equal("COPIED_EXACT_BYTES", receipt.Artifacts.Single(a => a.ArtifactId == "STATE-OPERATIONAL").Disposition);
        Assert.Equal("NO_SOURCE_NO_COPY", receipt.Artifacts.Single(a => a.ArtifactId == "STATE-MISSION-MEMORY").Disposition);
        Assert.True(File.Exists(CanonicalTopologyCutoverCoordinator.ReceiptPath));
        // Same instance, not just an equal one: a later call in the process returns the receipt
        // already accepted.
        Assert.Same(receipt, CanonicalTopologyCutoverCoordinator.EnsureAccepted());
    }
}

/// <summary>The canonical plan is made of Windows SIDs, which only Windows can construct.</summary>
public sealed class CanonicalSkeletonTests
{
    /// <summary>
    /// A single SID fills both identities in the set. SecurityIdentifier only works on Windows,
    /// hence the Windows-only facts.
    /// </summary>
    private static CanonicalDirectorySecurityPlan Plan()
    {
        var owner = new SecurityIdentifier("S-1-5-21-1000-2000-3000-1001");
        return CanonicalDirectorySecurityPlan.Create(new CanonicalAclIdentitySet(owner, owner));
    }

    [WindowsFact]
    public void EmptySkeletonIsCreatedQualifiedAndRequalified()
    {
        var fileSystem = new FakeFileSystem();
        var acl = new FakeAclService();
        var initializer = new CanonicalDirectoryInitializer(fileSystem, acl);

        var evidence = initializer.InitializeEmptySkeleton(Plan());

        Assert.Equal(CanonicalDirectoryInitializationStatus.Accepted, evidence.Status);
        Assert.True(evidence.SecurityQualified);
        Assert.All(RuntimePaths.CanonicalProtectedDirectories.Concat(RuntimePaths.CanonicalOwnerDirectories),
            path => Assert.Contains(path, fileSystem.Directories));
        Assert.Equal([RuntimePaths.ProtectedRoot, RuntimePaths.OwnerVault], acl.BoundaryRoots);

        Assert.Equal(CanonicalDirectoryInitializationStatus.Accepted, initializer.QualifyExistingSkeleton(Plan()).Status);
        acl.Disqualified = RuntimePaths.Evidence;
        var requalified = initializer.QualifyExistingSkeleton(Plan());
        Assert.Equal(CanonicalDirectoryInitializationStatus.RejectedPreflight, requalified.Status);
        Assert.False(requalified.SecurityQualified);
    }

    [WindowsFact]
    public void PreflightRefusesAFileInsideABoundary()
    {
        var fileSystem = new FakeFileSystem();
        fileSystem.Directories.Add(RuntimePaths.OwnerVault);
        fileSystem.Files.Add(Path.Combine(RuntimePaths.OwnerVault, "notes.txt"));

        var evidence = new CanonicalDirectoryInitializer(fileSystem, new FakeAclService()).InitializeEmptySkeleton(Plan());

        Assert.Equal(CanonicalDirectoryInitializationStatus.RejectedPreflight, evidence.Status);
        Assert.Equal(nameof(CanonicalDirectoryPreflightException), evidence.FailureCode);
        Assert.Equal([RuntimePaths.OwnerVault], fileSystem.Directories);
    }

    [WindowsFact]
    public void FailingAclStepRollsBackWhatItCreated()
    {
        var fileSystem = new FakeFileSystem();
        var acl = new FakeAclService { FailBoundary = RuntimePaths.OwnerVault };

        var evidence = new CanonicalDirectoryInitializer(fileSystem, acl).InitializeEmptySkeleton(Plan());

        Assert.Equal(CanonicalDirectoryInitializationStatus.FailedRolledBack, evidence.Status);
        Assert.Empty(fileSystem.Directories);
        Assert.Contains(evidence.Events, e => e.Action == "ROLLBACK_DIRECTORY" && e.Path == RuntimePaths.ProtectedRoot);
    }

    /// <summary>
    /// Keeps directories and files in memory with case-insensitive paths. Enumeration returns every
    /// descendant by prefix, not only direct children, and no path is a reparse point.
    /// </summary>
    private sealed class FakeFileSystem : ICanonicalDirectoryFileSystem
    {
        public HashSet<string> Directories { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        public bool DirectoryExists(string path) => Directories.Contains(path);
        public bool IsReparsePoint(string path) => false;
        /// <summary>
        /// The separator after the root keeps a sibling whose name merely starts with the root's
        /// name out of the results. ToArray takes a snapshot, so a caller can delete while
        /// iterating.
        /// </summary>
        public IEnumerable<string> EnumerateDirectories(string root) => Directories.Where(d => d.StartsWith(root + Path.DirectorySeparatorChar)).ToArray();
        public IEnumerable<string> EnumerateFiles(string root) => Files.Where(f => f.StartsWith(root + Path.DirectorySeparatorChar)).ToArray();
        public void CreateDirectory(string path) => Directories.Add(path);
        public bool IsDirectoryEmpty(string path) => !EnumerateDirectories(path).Any() && !EnumerateFiles(path).Any();
        public void DeleteEmptyDirectory(string path) => Directories.Remove(path);
    }

    /// <summary>
    /// Records each boundary root, throws for FailBoundary, and fails qualification only for the
    /// Disqualified path; capturing and restoring descriptors do nothing.
    /// </summary>
    private sealed class FakeAclService : ICanonicalDirectoryAclService
    {
        public List<string> BoundaryRoots { get; } = [];
        public string? FailBoundary { get; init; }
        public string? Disqualified { get; set; }

        public byte[] CaptureAccessDescriptor(string path) => [];
        public void RestoreAccessDescriptor(string path, byte[] descriptor) { }
        public void ApplyInheritedDescendantAcl(string path) { }

        public void ApplyBoundaryAcl(string path, IReadOnlyList<CanonicalAclGrant> grants)
        {
            if (path == FailBoundary)
                throw new UnauthorizedAccessException("ACL write refused.");
            BoundaryRoots.Add(path);
        }

        public CanonicalAclQualification Qualify(string path, bool isBoundaryRoot, IReadOnlyList<CanonicalAclGrant> grants) =>
            path == Disqualified
                ? new CanonicalAclQualification(path, false, ["Unexpected SID 'S-1-1-0' is present."])
                : new CanonicalAclQualification(path, true, []);
    }
}
