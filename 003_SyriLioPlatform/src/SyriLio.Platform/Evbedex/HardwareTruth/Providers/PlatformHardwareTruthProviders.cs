using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;
using Microsoft.Win32;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Providers;

public sealed class StorageHardwareTruthProvider : IHardwareTruthProvider
{
    public string Name => "Storage";

    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var volumeMap = DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .ToDictionary(
                    d => d.Name.TrimEnd('\\'),
                    d => d.TotalSize,
                    StringComparer.OrdinalIgnoreCase);

            var devices = new List<StorageDeviceIdentity>();
            foreach (var row in WmiQuery.Execute("SELECT DeviceID,Model,Manufacturer,InterfaceType,MediaType,PNPDeviceID,Size FROM Win32_DiskDrive", "root\\cimv2"))
            {
                token.ThrowIfCancellationRequested();
                var id = WmiQuery.Text(row, "DeviceID");
                var mounted = Array.Empty<string>();
                devices.Add(new StorageDeviceIdentity(
                    id,
                    WmiQuery.Text(row, "Model"),
                    WmiQuery.Text(row, "Manufacturer"),
                    WmiQuery.Text(row, "InterfaceType"),
                    WmiQuery.Text(row, "MediaType"),
                    WmiQuery.Text(row, "PNPDeviceID"),
                    WmiQuery.ULong(row, "Size"),
                    mounted));
            }

            if (devices.Count == 0)
            {
                foreach (var kv in volumeMap)
                {
                    devices.Add(new StorageDeviceIdentity(kv.Key, kv.Key, "", "Logical", "Volume", "", (ulong)Math.Max(0, kv.Value), new[] { kv.Key }));
                }
            }

            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, true, sw.Elapsed, 0.88, $"{devices.Count} storage devices discovered.", new Dictionary<string, string> { ["Devices"] = devices.Count.ToString(), ["MountedVolumes"] = volumeMap.Count.ToString() }), Disks: devices);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Storage discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }
}

public sealed class NetworkHardwareTruthProvider : IHardwareTruthProvider
{
    public string Name => "Network";

    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(n =>
            {
                token.ThrowIfCancellationRequested();
                string[] ips;
                try { ips = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray(); }
                catch { ips = Array.Empty<string>(); }
                return new NetworkDeviceIdentity(n.Name, n.Description, n.NetworkInterfaceType.ToString(), n.GetPhysicalAddress().ToString(), n.Id, n.NetworkInterfaceType != NetworkInterfaceType.Loopback, n.OperationalStatus == OperationalStatus.Up, ips);
            }).ToArray();

            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, true, sw.Elapsed, 0.85, $"{adapters.Length} adapters discovered.", new Dictionary<string, string> { ["Adapters"] = adapters.Length.ToString(), ["Online"] = adapters.Count(x => x.Enabled).ToString() }), Network: adapters);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Network discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }
}

public sealed class RegistryDeviceProvider : IHardwareTruthProvider
{
    public string Name => "Registry/SetupAPI";

    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var usb = new List<UsbDeviceIdentity>();
            using var usbKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
            if (usbKey is not null)
            {
                foreach (var device in usbKey.GetSubKeyNames())
                {
                    token.ThrowIfCancellationRequested();
                    using var devKey = usbKey.OpenSubKey(device);
                    if (devKey is null) continue;
                    foreach (var instance in devKey.GetSubKeyNames())
                    {
                        using var instanceKey = devKey.OpenSubKey(instance);
                        var name = instanceKey?.GetValue("FriendlyName") as string ?? instanceKey?.GetValue("DeviceDesc") as string ?? device;
                        usb.Add(new UsbDeviceIdentity(name, "", "USB\\" + device + "\\" + instance, "Present"));
                    }
                }
            }

            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, true, sw.Elapsed, 0.78, $"{usb.Count} USB device instances corroborated.", new Dictionary<string, string> { ["USBInstances"] = usb.Count.ToString() }), Usb: usb);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Registry device discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }
}
