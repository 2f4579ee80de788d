/*
 * Immutable snapshot of an interface's observed network health: link, addressing, gateway, DNS and
 * internet reachability, link speed and a text summary.
 */
namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

public sealed record NetworkOperationalEvidence(
    bool InterfaceMatched,
    bool LinkUp,
    bool HasIpAddress,
    bool HasDefaultGateway,
    bool GatewayReachable,
    bool DnsFunctional,
    bool InternetReachable,
    bool IsCurrentRouteCandidate,
    long LinkSpeedBitsPerSecond,
    string InterfaceName,
    string Summary);
