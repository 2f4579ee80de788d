namespace SyriLio.Platform.CanonicalArchitecture.Contracts;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Versioned identity carried by evidence artifacts.
/// </summary>
public sealed record EvidenceIdentity(
    string Namespace,
    string EvidenceId,
    string EvidenceClass,
    string SchemaName,
    string SchemaVersion,
    string ProducerAuthority,
    DateTimeOffset ProducedUtc,
    string? CorrelationId,
    IntegrityIdentity Integrity);

/// <summary>
/// Integrity continuity over normalized evidence bytes.
/// </summary>
public sealed record IntegrityIdentity(
    string Algorithm,
    string Digest,
    string CanonicalizationContract,
    string CanonicalizationVersion);

/// <summary>
/// Addresses an artifact independently of the current process directory.
/// </summary>
public sealed record CanonicalLocator(
    string PathAuthority,
    string Territory,
    string RelativePath,
    string LocatorVersion);
