/*
 * Declares immutable value records for a topology cutover: a spec names each artifact's source and
 * destination, an observation adds what was found for it, and a receipt bundles the run's outcome
 * with its list of observations.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriLio.Platform.Runtime;

public sealed record CanonicalTopologyArtifactSpec(
    string ArtifactId,
    string SourcePath,
    string DestinationPath,
    string DestinationTerritory);

/// <summary>
/// Repeats the spec's four fields so each observation stands on its own.
/// </summary>
public sealed record CanonicalTopologyArtifactObservation(
    string ArtifactId,
    string SourcePath,
    string DestinationPath,
    string DestinationTerritory,
    bool SourcePresent,
    string SourceSha256,
    string DestinationSha256AtCutover,
    string Disposition,
    bool SourcePreserved);

/// <summary>
/// The JsonIgnore attribute keeps PerformedCutoverThisProcess out of JSON output, so a serialized
/// receipt never carries it.
/// </summary>
public sealed record CanonicalTopologyCutoverReceipt(
    string CutoverId,
    string CutoverVersion,
    string RunId,
    DateTimeOffset AcceptedUtc,
    string Status,
    bool SourcePreserved,
    string CollisionPolicy,
    string ReaderWriterCutover,
    IReadOnlyList<CanonicalTopologyArtifactObservation> Artifacts,
    [property: JsonIgnore] bool PerformedCutoverThisProcess);
