/*
 * Immutable records describe a failed canonical topology cutover: the stage, artifact and paths
 * where it stopped, the exception chain as type, message and HResult entries, and, for each
 * artifact, whether its source and destination exist, their SHA-256 values, any read errors and a
 * relationship label.
 */
namespace SyriLio.Platform.Runtime;

public sealed record CanonicalTopologyCutoverFailureDiagnostic(
    string SchemaVersion,
    string DiagnosticId,
    DateTimeOffset GeneratedAtUtc,
    string CutoverId,
    string CutoverVersion,
    bool NonAuthoritativeDiagnostic,
    string FailureStage,
    string? FailureArtifactId,
    string? FailureSourcePath,
    string? FailureDestinationPath,
    bool ReceiptAlreadyExists,
    IReadOnlyList<CanonicalTopologyExceptionDiagnostic> ExceptionChain,
    IReadOnlyList<CanonicalTopologyArtifactDiagnostic> Artifacts);

public sealed record CanonicalTopologyExceptionDiagnostic(
    string ExceptionType,
    string Message,
    int HResult);

/// <summary>
/// Hash and read-error fields are nullable, so an artifact can be reported even when a side is
/// missing or could not be read.
/// </summary>
public sealed record CanonicalTopologyArtifactDiagnostic(
    string ArtifactId,
    string SourcePath,
    string DestinationPath,
    string DestinationTerritory,
    bool SourcePresent,
    bool DestinationPresent,
    string? SourceSha256,
    string? DestinationSha256,
    string? SourceReadError,
    string? DestinationReadError,
    string Relationship);
