namespace SyriLio.Platform.Engines.InstrumentationDiscovery;

/// <summary>
/// CPU telemetry sample captured through the LibreHardwareMonitor inspection adapter.
/// </summary>
public sealed record CpuTelemetry(
    string? Name,
    int PhysicalCoreCount,
    int LogicalProcessorCount,
    double? TotalLoadPercent,
    double? PackageTemperatureCelsius,
    double? PackageClockMegahertz,
    string? LoadSensorName,
    string? TemperatureSensorName);

/// <summary>
/// Memory telemetry sample captured through LibreHardwareMonitor.
/// </summary>
public sealed record MemoryTelemetry(
    double? UsedPercent,
    double? UsedGigabytes,
    double? AvailableGigabytes,
    string SensorName);

/// <summary>
/// Storage activity telemetry for one detected fixed disk.
/// </summary>
public sealed record DiskTelemetry(
    string Name,
    string DriveLetter,
    double? ActivityPercent,
    double? ReadBytesPerSecond,
    double? WriteBytesPerSecond,
    double? CapacityGigabytes,
    double? FreeGigabytes,
    double? TemperatureCelsius);
