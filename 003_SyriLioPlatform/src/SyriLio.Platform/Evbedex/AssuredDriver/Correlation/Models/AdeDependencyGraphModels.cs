using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;

/// <summary>
/// One node in the proven ADE dependency graph.
/// 
/// A node represents a driver/device binding that was observed on the current machine.
/// Nodes are not payloads and are not install directives.
/// 
/// Export is always gated separately through ExportEligible.
/// </summary>
public sealed record AdeDependencyNode(
    Guid NodeId,
    Guid SourceDependencyId,
    string InstanceId,
    string ParentInstanceId,
    string DeviceName,
    string Manufacturer,
    string DeviceClass,
    string ClassGuid,
    string InfName,
    string DriverVersion,
    string DriverProvider,
    string MatchingHardwareId,
    DriverDependencyKind Kind,
    DriverDependencyPriority Priority,
    AdeDependencyRelationship Relationship,
    int Depth,
    bool ExportEligible,
    bool Proven,
    string Reason,
    IReadOnlyList<string> Evidence);

/// <summary>
/// Relationship between two dependency nodes.
/// </summary>
public sealed record AdeDependencyEdge(
    Guid FromNodeId,
    Guid ToNodeId,
    AdeDependencyRelationship Relationship,
    string Evidence);

/// <summary>
/// Proven ADE dependency graph.
/// 
/// Consumes DDI dependencies and keeps both:
/// - SourceId.
/// - InfName/ClassGuid/DeviceClass evidence.
/// 
/// If no proven nodes exist, ExportEligible must be false.
/// </summary>
public sealed record AdeDependencyGraph(
    Guid GraphId,
    Guid DdiPlanId,
    DateTime TimestampUtc,
    IReadOnlyList<AdeDependencyNode> Nodes,
    IReadOnlyList<AdeDependencyEdge> Edges,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Counts the Proven flag alone, separately from ExportEligible. Every access re-enumerates
    /// Nodes, and an empty list gives zero.
    /// </summary>
    public int ProvenNodeCount => Nodes.Count(node => node.Proven);

    /// <summary>
    /// Counted from ExportEligible alone, without checking Proven.
    /// </summary>
    public int ExportEligibleCount => Nodes.Count(node => node.ExportEligible);

    /// <summary>
    /// True only for a node that is both Proven and related as Parent or Ancestor. Unproven parents
    /// and any other relationship do not count, and an empty graph yields false.
    /// </summary>
    public bool HasProvenPlatformDependency =>
        Nodes.Any(node =>
            node.Proven &&
            node.Relationship is
                AdeDependencyRelationship.Parent or
                AdeDependencyRelationship.Ancestor);
}
