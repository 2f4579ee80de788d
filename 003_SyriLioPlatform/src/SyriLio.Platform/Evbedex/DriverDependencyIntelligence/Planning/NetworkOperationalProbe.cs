/*
 * Finds the live network interface that corresponds to a driver identity and measures whether it
 * is carrying a working connection right now. Probe scans all interfaces and keeps those that
 * match by id, MAC or name text, preferring id or MAC matches. It then reads link status and IP
 * properties. The gateway ping, DNS lookup and TCP connect each run only after earlier checks
 * pass, so a down link triggers no network calls. The probing helpers turn any exception into
 * false or null, and the results are packed into a NetworkOperationalEvidence record with a
 * summary sentence.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Planning;

/// <summary>
/// Correlates ADE driver identity with live 
/// Windows network-adapter status, verifies current operational connectivity, and preserves captured evidence.
/// </summary>
internal static class NetworkOperationalProbe
{
    public static NetworkOperationalEvidence Probe(
        NetworkDriverIdentity adapter)
    {
        // Sorting a bool descending puts exact id or MAC matches first. The sort is stable, so a
        // text-only match enumerated earlier still loses to a later exact match.
        NetworkInterface? nic =
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => Matches(n, adapter))
                .OrderByDescending(n => ExactMatch(n, adapter))
                .FirstOrDefault();

        // No correlated interface yields an all-false record with speed 0 and the name "Unknown".
        if (nic is null)
        {
            return new NetworkOperationalEvidence(
                InterfaceMatched: false,
                LinkUp: false,
                HasIpAddress: false,
                HasDefaultGateway: false,
                GatewayReachable: false,
                DnsFunctional: false,
                InternetReachable: false,
                IsCurrentRouteCandidate: false,
                LinkSpeedBitsPerSecond: 0,
                InterfaceName: "Unknown",
                Summary:
                    "No live Windows interface could be correlated to this driver identity.");
        }

        bool linkUp =
            nic.OperationalStatus ==
            OperationalStatus.Up;

        // If GetIPProperties throws, ip stays null, and every ?. chain below falls back to false
        // or null.
        IPInterfaceProperties? ip =
            Try(() => nic.GetIPProperties());

        // Counts any non-loopback IPv4 or IPv6 unicast address, including IPv6 link-local
        // addresses, which localAddress below excludes.
        bool hasIp =
            ip?.UnicastAddresses.Any(a =>
                a.Address.AddressFamily is
                    System.Net.Sockets.AddressFamily.InterNetwork or
                    System.Net.Sockets.AddressFamily.InterNetworkV6 &&
                    !System.Net.IPAddress.IsLoopback(a.Address)) ?? false;

        var gateway =
            ip?.GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a is not null &&
                                     !a.Equals(IPAddress.Any) &&
                                     !a.Equals(IPAddress.IPv6Any));

        bool hasGateway =
            gateway is not null;

        var localAddress =
            ip?.UnicastAddresses
                .Select(a => a.Address)
                .Where(a => !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal)
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork)
                .FirstOrDefault();

        bool gatewayReachable =
            linkUp &&
            gateway is not null &&
            Ping(gateway);

        // The lookup uses the system resolver and is not bound to this interface, so it shows
        // host-wide name resolution while this link is up with an address.
        bool dns =
            linkUp &&
            hasIp &&
            ResolveDns();

        // A local address is required because TestInternet binds its socket to it, which forces
        // the connection out of this interface.
        bool internet =
            linkUp &&
            hasIp &&
            hasGateway &&
            localAddress is not null &&
            TestInternet(localAddress);

        // Being a candidate needs only link, address and gateway; none of the reachability tests
        // has to succeed.
        bool candidate =
            linkUp &&
            hasIp &&
            hasGateway;

        // Picks the first summary that applies: internet proven, then up with an address,
        // otherwise present only.
        string state =
            internet
                ? "This interface is operational and is a current internet-route candidate."
                : linkUp && hasIp
                    ? "This interface is live with an IP address, but full internet routing was not proven."
                    : "This interface is present but is not currently carrying an operational IP connection.";

        return new NetworkOperationalEvidence(
            InterfaceMatched: true,
            LinkUp: linkUp,
            HasIpAddress: hasIp,
            HasDefaultGateway: hasGateway,
            GatewayReachable: gatewayReachable,
            DnsFunctional: dns,
            InternetReachable: internet,
            IsCurrentRouteCandidate: candidate,
            LinkSpeedBitsPerSecond: nic.Speed,
            InterfaceName: nic.Name,
            Summary: state);
    }

    private static bool Matches(
        NetworkInterface nic,
        NetworkDriverIdentity adapter)
    {
        return ExactMatch(nic, adapter) ||
               TextMatch(nic.Description, adapter.DeviceName) ||
               TextMatch(nic.Name, adapter.DeviceName);
    }

    private static bool ExactMatch(
        NetworkInterface nic,
        NetworkDriverIdentity adapter)
    {
        // A blank adapter field is skipped, so an empty id on both sides cannot count as a match.
        if (!string.IsNullOrWhiteSpace(adapter.InterfaceId) &&
            string.Equals(
                Normalize(nic.Id),
                Normalize(adapter.InterfaceId),
                StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(adapter.MacAddress) &&
            string.Equals(
                Normalize(nic.GetPhysicalAddress().ToString()),
                Normalize(adapter.MacAddress),
                StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private static bool Ping(IPAddress address)
    {
        try
        {
            using var ping = new Ping();
            // Waits at most 800 ms; a timeout or any exception reports false.
            return ping.Send(
                address,
                800)?.Status == IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    private static bool ResolveDns()
    {
        try
        {
            return
                Dns.GetHostAddresses("www.microsoft.com").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TestInternet(IPAddress localAddress)
    {
        try
        {
            // Port 0 lets the OS choose an ephemeral port while the source address pins the route
            // to this interface.
            using var client = new TcpClient(new IPEndPoint(localAddress, 0));

            // Wait returns false after 2 seconds; a faulted connect throws from Wait and the catch
            // turns it into false.
            return
                client.ConnectAsync(
                    "www.microsoft.com",
                    443).Wait(TimeSpan.FromSeconds(2))
                && client.Connected;
        }
        catch
        {
            return false;
        }
    }

    private static T? Try<T>(
        Func<T?> action)
        where T : class
    {
        try
        {
            return action();
        }
        catch
        {
            return null;
        }
    }

    private static bool TextMatch(
        string? left,
        string? right)
    {
        // Containment is checked both ways, ignoring case, so "Intel(R) Ethernet" matches
        // "Intel(R) Ethernet Connection". A blank value on either side never matches.
        return
            !string.IsNullOrWhiteSpace(left) &&
            !string.IsNullOrWhiteSpace(right) &&
            (
                left.Contains(
                    right,
                    StringComparison.OrdinalIgnoreCase) ||
                right.Contains(
                    left,
                    StringComparison.OrdinalIgnoreCase));
    }

    private static string Normalize(
        string? value)
    {
        // Removing braces, colons and hyphens lets "{AB-12}" equal "ab12" under case-insensitive
        // comparison, and lets a dashed MAC equal PhysicalAddress.ToString's unseparated hex.
        return
            (value ?? string.Empty)
                .Replace("{", "")
                .Replace("}", "")
                .Replace(":", "")
                .Replace("-", "")
                .Trim();
    }
}
