/*
 * Takes a snapshot of the machine's network. Adapters that are up are split into overlays, found
 * by type or by a marker in the name or description, and physical Ethernet or Wi-Fi adapters that
 * hold an IPv4 address. One physical adapter is chosen as the underlay, preferring one with a
 * gateway. When a Wi-Fi adapter qualifies, the SSID is parsed from netsh output. The external
 * witness runs only when requested and only when an underlay exists. The record's Detail string
 * lists the adapter names and the witness outcome.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyriLio.Platform.Engines.NetworkDiagnostics;

/// <summary>
/// Live connectivity truth: a physical underlay (Ethernet or WLAN with an IPv4 address) is told
/// apart from VPN/virtual overlays, and only the PELRALOR witness proves external reachability.
/// </summary>
public sealed record LiveNetworkTruth(
    bool PhysicalUnderlayAvailable,
    string? PhysicalUnderlayAdapter,
    bool GatewayPresent,
    bool WlanAssociated,
    string? WlanSsid,
    bool VpnOverlayActive,
    bool ExternalConnectivityVerified,
    string Detail)
{
    /// <summary>
    /// Used when nothing could be observed: every flag is false and there is no adapter or SSID,
    /// only the detail text.
    /// </summary>
    public static LiveNetworkTruth Unknown(string detail) =>
        new(false, null, false, false, null, false, false, detail);
}

public static class LiveNetworkTruthObserver
{
    /// <summary>
    /// Each marker is matched as a case-insensitive substring of both the adapter name and its
    /// description, so an Ethernet-typed adapter whose description contains any marker is still
    /// treated as an overlay.
    /// </summary>
    private static readonly string[] OverlayMarkers =
        ["VPN", "Virtual", "TAP", "TUN", "WireGuard", "Tunnel", "Hyper-V", "VMware", "VirtualBox", "Loopback", "Pseudo"];

    public static async Task<LiveNetworkTruth> ObserveAsync(CancellationToken cancellationToken, bool includeInternetProbe)
    {
        var up = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .ToArray();

        var overlays = up.Where(IsOverlay).ToArray();
        // A physical adapter must not be an overlay, must be Ethernet, Gigabit Ethernet or Wi-Fi,
        // and must hold at least one IPv4 unicast address; an IPv6-only adapter is excluded.
        var physical = up
            .Where(adapter => !IsOverlay(adapter) &&
                              adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.Wireless80211)
            .Where(adapter => adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.AddressFamily == AddressFamily.InterNetwork))
            .ToArray();

        // Prefers the first physical adapter with a gateway and falls back to the first physical
        // adapter. It is null when none qualifies, which makes PhysicalUnderlayAvailable and
        // GatewayPresent false.
        var underlay = physical.FirstOrDefault(adapter => adapter.GetIPProperties().GatewayAddresses.Count > 0) ?? physical.FirstOrDefault();
        // This only means a Wi-Fi adapter is up with IPv4; it is not confirmed by netsh.
        var wlanAssociated = physical.Any(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        var ssid = wlanAssociated ? await ReadConnectedSsidAsync(cancellationToken).ConfigureAwait(false) : null;

        // witness stays null when the probe is not requested or no underlay exists. Detail then
        // shows NOT_RUN and ExternalConnectivityVerified is false.
        var witness = includeInternetProbe && underlay is not null
            ? await PelralorConnectivityWitness.VerifyAsync(cancellationToken).ConfigureAwait(false)
            : null;

        return new LiveNetworkTruth(
            underlay is not null,
            underlay?.Name,
            underlay is not null && underlay.GetIPProperties().GatewayAddresses.Count > 0,
            wlanAssociated,
            ssid,
            overlays.Length > 0,
            witness?.Verified == true,
            $"Physical=[{string.Join(",", physical.Select(adapter => adapter.Name))}]; Overlays=[{string.Join(",", overlays.Select(adapter => adapter.Name))}]; " +
            $"Witness={(witness is null ? "NOT_RUN" : witness.Detail)}");
    }

    /// <summary>
    /// PPP, tunnel and loopback types count as overlays whatever their names.
    /// </summary>
    private static bool IsOverlay(NetworkInterface adapter) =>
        adapter.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel or NetworkInterfaceType.Loopback ||
        OverlayMarkers.Any(marker =>
            adapter.Description.Contains(marker, StringComparison.OrdinalIgnoreCase) ||
            adapter.Name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    /// <summary>The SSID of the associated WLAN interface, read credential-blind from netsh.</summary>
    private static async Task<string?> ReadConnectedSsidAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh.exe", "wlan show interfaces")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (process is null)
                return null;

            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // Takes the text after the first colon of the first trimmed line that starts with
            // SSID. A BSSID line starts with B and is skipped. A value that contains colons keeps
            // them, because only the first colon splits. Empty values are skipped, and no match
            // yields null.
            return output.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.StartsWith("SSID", StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
                .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
                .FirstOrDefault(value => value.Length > 0);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // If netsh cannot be started or read, the SSID is null instead of the whole
            // observation failing; cancellation is not caught here and propagates.
            return null;
        }
    }
}
