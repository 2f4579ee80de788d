using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

#pragma warning disable CA1416

namespace SyriLio.Platform.Runtime;

/// <summary>
/// Positional record with init-only properties; FailureCode and FailureMessage may be null, and
/// record equality compares Events by reference, so two instances whose event lists hold the same
/// items but are separate lists are unequal.
/// </summary>
public sealed record CanonicalDirectoryInitializationEvidence(
    Guid OperationId,
    string PolicyId,
    string PolicyVersion,
    DateTimeOffset StartedUtc,
    DateTimeOffset CompletedUtc,
    CanonicalDirectoryInitializationStatus Status,
    bool SecurityQualified,
    bool ArtifactsMoved,
    bool ConsumersCutOver,
    string? FailureCode,
    string? FailureMessage,
    IReadOnlyList<CanonicalDirectoryInitializationEvent> Events);

/// <summary>
/// Equality likewise compares Findings by list reference, not by the strings it holds.
/// </summary>
public sealed record CanonicalAclQualification(
    string Path,
    bool Qualified,
    IReadOnlyList<string> Findings);
