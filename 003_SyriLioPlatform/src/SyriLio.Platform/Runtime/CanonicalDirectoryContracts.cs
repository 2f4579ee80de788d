/*
 * Contracts for setting up canonical directories under ACL control: boundary and protection
 * classes, the result of initialization, a file-system abstraction and an ACL service, plus the
 * grant and identity records the ACLs are built from. The ACL service can capture a path's access
 * descriptor as bytes and later restore it. It can also apply a boundary or inherited-descendant
 * ACL and qualify a path against a grant list.
 */
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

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

/// <summary>One explicit allow rule of a canonical boundary ACL.</summary>
public sealed record CanonicalAclGrant(string Role, SecurityIdentifier Sid, FileSystemRights Rights);

/// <summary>The principals that receive the runtime and owner grants of the canonical boundaries.</summary>
public sealed record CanonicalAclIdentitySet(SecurityIdentifier RuntimeActorSid, SecurityIdentifier OwnerSid)
{
    /// <summary>
    /// Nullable annotations do not stop a null SID from reaching this record at run time. This
    /// check turns a missing runtime actor or owner into an InvalidOperationException.
    /// </summary>
    public void Validate()
    {
        if (RuntimeActorSid is null || OwnerSid is null)
            throw new InvalidOperationException("The canonical ACL identities must name both the runtime actor and the owner.");
    }
}
