/*
 * Five providers each read one slice of the local machine's hardware state: disks, network
 * adapters, USB device instances from the registry, firmware with TPM and Secure Boot, and live
 * sensor readings. Each one returns a HardwareDiscoveryFragment that pairs its items with a
 * ProviderObservation. All five follow the same shape: DiscoverAsync runs the synchronous Discover
 * on the thread pool, a Stopwatch times the work, and an exception becomes a failed observation
 * with confidence 0 and the exception message instead of being thrown. The providers share no
 * state, so they can run in any order.
 */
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

    /// <summary>
    /// If the token is already cancelled before the work starts, Task.Run returns a cancelled task.
    /// Once Discover is running, ThrowIfCancellationRequested throws inside the try, so the catch
    /// reports cancellation as a failed observation.
    /// </summary>
    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Only ready drives are kept, because TotalSize throws for drives that are not ready.
            // Keys drop the trailing backslash, so "C:\" becomes "C:", and they compare
            // case-insensitively.
            var volumeMap = DriveInfo.GetDrives()
                .Where(d => d.IsReady)
                .ToDictionary(
                    d => d.Name.TrimEnd('\\'),
                    d => d.TotalSize,
                    StringComparer.OrdinalIgnoreCase);

            var devices = new List<StorageDeviceIdentity>();
            // Each Win32_DiskDrive row becomes one physical-disk entry, with text columns and Size
            // read through the WmiQuery helpers.
            foreach (var row in WmiQuery.Execute("SELECT DeviceID,Model,Manufacturer,InterfaceType,MediaType,PNPDeviceID,Size FROM Win32_DiskDrive", "root\\cimv2"))
            {
                token.ThrowIfCancellationRequested();
                var id = WmiQuery.Text(row, "DeviceID");
                // Disk entries found through WMI carry an empty volume list. Volume names appear
                // only in the fallback below.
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
                    // Math.Max clamps a negative long size to 0 before the unsigned cast, so it
                    // cannot wrap to a huge ulong.
                    devices.Add(new StorageDeviceIdentity(kv.Key, kv.Key, "", "Logical", "Volume", "", (ulong)Math.Max(0, kv.Value), new[] { kv.Key }));
                }
            }

            sw.Stop();
            // Confidence is fixed at 0.88. MountedVolumes counts ready volumes whether the devices
            // came from WMI or from the fallback.
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, true, sw.Elapsed, 0.88, $"{devices.Count} storage devices discovered.", new Dictionary<string, string> { ["Devices"] = devices.Count.ToString(), ["MountedVolumes"] = volumeMap.Count.ToString() }), Storage: devices);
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
            // Select is lazy, so the ToArray call runs the projection inside this try. That makes
            // the per-adapter cancellation check and any per-adapter exception land in the catch
            // below.
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Select(n =>
            {
                token.ThrowIfCancellationRequested();
                string[] ips;
                // A failure to read one adapter's addresses leaves it with no IPs, so that adapter
                // does not fail the whole scan.
                try { ips = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray(); }
                catch { ips = Array.Empty<string>(); }
                // The sixth argument is true for every adapter except loopback. The seventh is
                // true only when the operational status is Up.
                return new NetworkDeviceIdentity(n.Name, n.Description, n.NetworkInterfaceType.ToString(), n.GetPhysicalAddress().ToString(), n.Id, n.NetworkInterfaceType != NetworkInterfaceType.Loopback, n.OperationalStatus == OperationalStatus.Up, ips);
            }).ToArray();

            sw.Stop();
            // Confidence is fixed at 0.85. The Online fact counts the adapters whose Enabled flag
            // is set.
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
            // Under this key, each subkey is a device id and each of its subkeys is one instance.
            // A missing key yields zero devices but still a successful observation.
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
                        // The name falls back from FriendlyName to DeviceDesc to the device key
                        // name. If the instance key can't be opened, both lookups are null and the
                        // device key name is used.
                        var name = instanceKey?.GetValue("FriendlyName") as string ?? instanceKey?.GetValue("DeviceDesc") as string ?? device;
                        // The instance path is built as USB\<device>\<instance>. Status is the
                        // fixed string "Present" for every entry.
                        usb.Add(new UsbDeviceIdentity(name, "", "USB\\" + device + "\\" + instance, "Present"));
                    }
                }
            }

            sw.Stop();
            // Confidence is fixed at 0.78.
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, true, sw.Elapsed, 0.78, $"{usb.Count} USB device instances corroborated.", new Dictionary<string, string> { ["USBInstances"] = usb.Count.ToString() }), Usb: usb);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Registry device discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }
}

public sealed class FirmwareSecurityProvider : IHardwareTruthProvider
{
    public string Name => "Firmware/TPM/SecureBoot";

    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Only the first BIOS row is used. With no rows, firmware stays null, the fact reads
            // "Unknown" and confidence drops to 0.6.
            var firmware = WmiQuery.Execute("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate,SerialNumber FROM Win32_BIOS")
                .Select(x => new FirmwareIdentity(WmiQuery.Text(x, "Manufacturer"), WmiQuery.Text(x, "SMBIOSBIOSVersion"), WmiQuery.Text(x, "ReleaseDate"), WmiQuery.Text(x, "SerialNumber"), ""))
                .FirstOrDefault();
            token.ThrowIfCancellationRequested();

            // Ready requires both initial flags to be true. If no Win32_Tpm row comes back, a TPM
            // that is absent with all flags false is used instead.
            var tpm = WmiQuery.Execute("SELECT IsEnabled_InitialValue,IsActivated_InitialValue,ManufacturerVersion,SpecVersion FROM Win32_Tpm", @"root\CIMV2\Security\MicrosoftTpm")
                .Select(x =>
                {
                    var enabled = WmiQuery.Bool(x, "IsEnabled_InitialValue");
                    var activated = WmiQuery.Bool(x, "IsActivated_InitialValue");
                    return new TpmIdentity(true, enabled && activated, enabled, activated, WmiQuery.Text(x, "ManufacturerVersion"), WmiQuery.Text(x, "SpecVersion"));
                })
                .FirstOrDefault() ?? new TpmIdentity(false, false, false, false, "", "");

            // Supported means the value exists. Enabled additionally needs it to read back as the
            // int 1. For example, a value of 0 gives Supported true, Enabled false and the fact
            // "Disabled". If the key exists but the value does not, Supported is false while the
            // source note still names UEFISecureBootEnabled.
            using var secureBootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            var secureBootValue = secureBootKey?.GetValue("UEFISecureBootEnabled");
            var secureBoot = new SecureBootIdentity(
                secureBootValue is not null,
                secureBootValue is int enabledValue && enabledValue == 1,
                secureBootKey is null ? "Registry: SecureBoot state absent (legacy BIOS or unsupported)" : "Registry: UEFISecureBootEnabled");

            sw.Stop();
            // Trim keeps the firmware fact clean when the manufacturer or version is empty, for
            // example " 1.2" becomes "1.2".
            var facts = new Dictionary<string, string>
            {
                ["Firmware"] = firmware is null ? "Unknown" : (firmware.Manufacturer + " " + firmware.Version).Trim(),
                ["TPM"] = tpm.Present ? $"Present; Spec={tpm.SpecificationVersion}; Ready={tpm.Ready}" : "Not observed",
                ["SecureBoot"] = secureBoot.Supported ? (secureBoot.Enabled ? "Enabled" : "Disabled") : "Unsupported"
            };
            // Confidence depends only on whether firmware was found; TPM and Secure Boot results
            // do not change it.
            return new HardwareDiscoveryFragment(
                new ProviderObservation(Name, true, sw.Elapsed, firmware is null ? 0.6 : 0.9, "Firmware, TPM and Secure Boot state observed.", facts),
                Firmware: firmware,
                Tpm: tpm,
                SecureBoot: secureBoot);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Firmware security discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }
}

public sealed class LibreHardwareMonitorProvider : IHardwareTruthProvider
{
    public string Name => "LibreHardwareMonitor";

    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        // The Computer is created outside the try so the finally block can always close it. Only
        // the CPU, memory, storage and GPU groups are enabled.
        var computer = new LibreHardwareMonitor.Hardware.Computer { IsCpuEnabled = true, IsMemoryEnabled = true, IsStorageEnabled = true, IsGpuEnabled = true };
        try
        {
            // Open populates computer.Hardware, and the loop below reads from it.
            computer.Open();
            var sensors = new List<SensorIdentity>();
            foreach (var hardware in computer.Hardware)
            {
                token.ThrowIfCancellationRequested();
                // Update refreshes this node's sensors before their names, types and values are
                // copied.
                hardware.Update();
                sensors.AddRange(hardware.Sensors.Select(sensor => new SensorIdentity(
                    hardware.Name, sensor.Name, sensor.SensorType.ToString(), sensor.Value, sensor.Identifier.ToString())));
            }

            sw.Stop();
            // Success depends on having at least one sensor. With none, the observation is
            // unsuccessful with confidence 0 and an explanatory message, even though no exception
            // occurred.
            return new HardwareDiscoveryFragment(
                new ProviderObservation(Name, sensors.Count > 0, sw.Elapsed, sensors.Count > 0 ? 0.7 : 0,
                    $"{sensors.Count} sensors on {computer.Hardware.Count} hardware nodes.",
                    new Dictionary<string, string> { ["Hardware"] = computer.Hardware.Count.ToString(), ["Sensors"] = sensors.Count.ToString() },
                    sensors.Count > 0 ? null : "No hardware sensors are available to the sensor driver."),
                Sensors: sensors);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new HardwareDiscoveryFragment(new ProviderObservation(Name, false, sw.Elapsed, 0, "Sensor inventory failed.", new Dictionary<string, string>(), ex.Message));
        }
        finally
        {
            // Close runs on every path, including cancellation and failure, so the sensor session
            // opened above is always released.
            computer.Close();
        }
    }
}
