namespace SyriLio.Platform.Evbedex.HardwareTruth.Models;

/// <summary>Identity of the physical CPU.</summary>
public sealed record ProcessorIdentity(string Name, string Manufacturer, int Cores, int LogicalProcessors, string ProcessorId, uint MaxClockMhz);

/// <summary>One physical memory module (DIMM).</summary>
public sealed record MemoryModuleIdentity(string Bank, string Manufacturer, string PartNumber, string SerialNumber, ulong CapacityBytes, uint SpeedMhz);

/// <summary>
/// One physical disk, with the volumes that sit on it.
/// </summary>
public sealed record StorageDeviceIdentity(
    string DeviceId, string Model, string Manufacturer, string InterfaceType, string MediaType,
    string PnpDeviceId, ulong SizeBytes, IReadOnlyList<string> Volumes);

/// <summary>One display adapter.</summary>
public sealed record GraphicsDeviceIdentity(string Name, string Manufacturer, string DriverVersion, string PnpDeviceId, ulong AdapterRamBytes);
