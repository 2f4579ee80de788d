using System.Collections.Generic;

namespace SyriLio.Platform.Runtime;

public enum CanonicalDirectoryBoundary { Protected, Owner }

public enum CanonicalDirectoryInitializationStatus
{
    Accepted,
    RejectedPreflight,
    FailedRolledBack,
    FailedRollbackIncomplete
}

public enum CanonicalProtectionClass { PublicSigned, MachineSealed, OwnerProtected, EvidenceSealed, PelralorRestricted }

public interface ICanonicalDirectoryFileSystem
{
    bool DirectoryExists(string path);
    bool IsReparsePoint(string path);
    IEnumerable<string> EnumerateDirectories(string root);
    IEnumerable<string> EnumerateFiles(string root);
    void CreateDirectory(string path);
    bool IsDirectoryEmpty(string path);
    void DeleteEmptyDirectory(string path);
}

public interface ICanonicalDirectoryAclService
{
    byte[] CaptureAccessDescriptor(string path);
    void RestoreAccessDescriptor(string path, byte[] descriptor);
    void ApplyBoundaryAcl(string path, IReadOnlyList<CanonicalAclGrant> grants);
    void ApplyInheritedDescendantAcl(string path);
    CanonicalAclQualification Qualify(string path, bool isBoundaryRoot, IReadOnlyList<CanonicalAclGrant> grants);
}
