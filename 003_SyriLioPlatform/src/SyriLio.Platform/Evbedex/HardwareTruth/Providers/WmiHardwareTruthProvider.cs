/*
 * Collects one hardware inventory snapshot through WMI and returns it as a discovery fragment
 * tagged "WMI". DiscoverAsync moves the blocking work onto the thread pool. Discover runs each
 * query in turn and turns rows into identity records through WmiQuery's text and number readers.
 * Classes that give a single row go through First, which returns null when no row comes back, so a
 * fallback record can be used instead. Any exception during the sequence becomes a failed
 * observation with zero confidence and the exception message, rather than a faulted task.
 */
using System.Diagnostics;
using SyriLio.Platform.Evbedex.HardwareTruth.Contracts;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Providers;

public sealed class WmiHardwareTruthProvider : IHardwareTruthProvider
{
    public string Name => "WMI";

    /// <summary>
    /// Task.Run checks the token only before it starts. Inside Discover the token is checked once,
    /// after every query has finished, so a running query is never interrupted.
    /// </summary>
    public Task<HardwareDiscoveryFragment> DiscoverAsync(CancellationToken cancellationToken = default)
        => Task.Run(() => Discover(cancellationToken), cancellationToken);

    private HardwareDiscoveryFragment Discover(CancellationToken token)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Only the first row is used. When there is no row, as on non-Windows where Execute
            // yields nothing, the name comes from Environment.MachineName and the other fields
            // read "Unknown".
            var computer = First("SELECT Manufacturer,Model,Name,SystemType FROM Win32_ComputerSystem", x =>
                new ComputerIdentity(WmiQuery.Text(x, "Manufacturer"), WmiQuery.Text(x, "Model"), WmiQuery.Text(x, "Name"), WmiQuery.Text(x, "SystemType")))
                ?? new ComputerIdentity("Unknown", "Unknown", Environment.MachineName, "Unknown");

            // BaseboardProduct starts empty because Win32_BIOS has no such column. It is filled
            // from the separate baseboard query below.
            var firmware = First("SELECT Manufacturer,SMBIOSBIOSVersion,ReleaseDate,SerialNumber FROM Win32_BIOS", x =>
                new FirmwareIdentity(WmiQuery.Text(x, "Manufacturer"), WmiQuery.Text(x, "SMBIOSBIOSVersion"), WmiQuery.Text(x, "ReleaseDate"), WmiQuery.Text(x, "SerialNumber"), ""))
                ?? new FirmwareIdentity("Unknown", "Unknown", "", "", "");

            var baseboard = WmiQuery.Execute("SELECT Product FROM Win32_BaseBoard").FirstOrDefault();
            if (baseboard is not null)
            {
                // The with expression copies the record and replaces only the product, so the
                // fallback firmware also receives a baseboard product.
                firmware = firmware with { BaseboardProduct = WmiQuery.Text(baseboard, "Product") };
            }

            // If the query returns no row, the values come from Environment.OSVersion, and the
            // install date stays empty.
            var os = First("SELECT Caption,Version,BuildNumber,OSArchitecture,InstallDate FROM Win32_OperatingSystem", x =>
                new OperatingSystemIdentity(WmiQuery.Text(x, "Caption"), WmiQuery.Text(x, "Version"), WmiQuery.Text(x, "BuildNumber"), WmiQuery.Text(x, "OSArchitecture"), WmiQuery.Text(x, "InstallDate")))
                ?? new OperatingSystemIdentity(
                    Environment.OSVersion.VersionString,
                    Environment.OSVersion.Version.ToString(),
                    Environment.OSVersion.Version.Build.ToString(),
                    Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                    "");

            // Each returned row becomes one entry. Missing or unconvertible numbers read as 0, so
            // the array is empty when nothing is returned.
            var processors = WmiQuery.Execute("SELECT Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,ProcessorId,MaxClockSpeed FROM Win32_Processor")
                .Select(x => new ProcessorIdentity(WmiQuery.Text(x, "Name"), WmiQuery.Text(x, "Manufacturer"), WmiQuery.Int(x, "NumberOfCores"), WmiQuery.Int(x, "NumberOfLogicalProcessors"), WmiQuery.Text(x, "ProcessorId"), WmiQuery.UInt(x, "MaxClockSpeed")))
                .ToArray();

            var memory = WmiQuery.Execute("SELECT BankLabel,Manufacturer,PartNumber,SerialNumber,Capacity,Speed FROM Win32_PhysicalMemory")
                .Select(x => new MemoryModuleIdentity(WmiQuery.Text(x, "BankLabel"), WmiQuery.Text(x, "Manufacturer"), WmiQuery.Text(x, "PartNumber"), WmiQuery.Text(x, "SerialNumber"), WmiQuery.ULong(x, "Capacity"), WmiQuery.UInt(x, "Speed")))
                .ToArray();

            var gpus = WmiQuery.Execute("SELECT Name,AdapterCompatibility,DriverVersion,PNPDeviceID,AdapterRAM FROM Win32_VideoController")
                .Select(x => new GraphicsDeviceIdentity(WmiQuery.Text(x, "Name"), WmiQuery.Text(x, "AdapterCompatibility"), WmiQuery.Text(x, "DriverVersion"), WmiQuery.Text(x, "PNPDeviceID"), WmiQuery.ULong(x, "AdapterRAM")))
                .ToArray();

            // A cancelled token throws here, and the catch below turns that into a failed
            // fragment.
            token.ThrowIfCancellationRequested();
            sw.Stop();

            // Trim removes the joining space when one part is empty. For example, Manufacturer ""
            // and Model "Z" give " Z", which is stored as "Z".
            var metadata = new Dictionary<string, string>
            {
                ["Computer"] = (computer.Manufacturer + " " + computer.Model).Trim(),
                ["Processors"] = processors.Length.ToString(),
                ["MemoryModules"] = memory.Length.ToString(),
                ["GraphicsDevices"] = gpus.Length.ToString()
            };

            // The confidence is fixed at 0.92. Categories this provider does not query are passed
            // as null.
            return new HardwareDiscoveryFragment(
                new ProviderObservation(Name, true, sw.Elapsed, 0.92, "Core platform inventory discovered.", metadata),
                Computer: computer,
                Firmware: firmware,
                OperatingSystem: os,
                Processors: processors,
                Memory: memory,
                Storage: null,
                Graphics: gpus,
                Network: null,
                Usb: null,
                Tpm: null,
                SecureBoot: null,
                Sensors: null);
        }
        catch (Exception ex)
        {
            // The failure fragment still records the elapsed time but carries only the
            // observation.
            sw.Stop();
            return new HardwareDiscoveryFragment(
                new ProviderObservation(Name, false, sw.Elapsed, 0.0, "WMI discovery failed.", new Dictionary<string, string>(), ex.Message));
        }
    }

    /// <summary>
    /// FirstOrDefault disposes the iterator after the first row, which runs Execute's finally
    /// blocks and releases the searcher or COM objects right away.
    /// </summary>
    private static T? First<T>(string query, Func<object, T> projector) where T : class
    {
        var item = WmiQuery.Execute(query).FirstOrDefault();
        return item is null ? null : projector(item);
    }
}
