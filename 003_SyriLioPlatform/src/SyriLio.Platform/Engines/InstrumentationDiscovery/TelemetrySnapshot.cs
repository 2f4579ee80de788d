/*
 * Records holding one moment of system telemetry, where a null field means no reading was taken.
 * TelemetrySnapshot gathers the per-subsystem records with a timestamp, the session's elapsed
 * time, a partial flag and a status message. Unavailable builds the placeholder used when no
 * readings exist.
 */
namespace SyriLio.Platform.Engines.InstrumentationDiscovery;

public sealed record NetworkTelemetry(string? AdapterName, double? DownloadBytesPerSecond, double? UploadBytesPerSecond, bool IsConnected, string? LocalIpAddress, long? LinkSpeedBitsPerSecond, long? SessionBytesReceived, long? SessionBytesSent);

public sealed record GpuTelemetry(string? Name, double? LoadPercent, double? TemperatureCelsius);

public sealed record TelemetrySnapshot(DateTimeOffset Timestamp, TimeSpan SessionElapsed, CpuTelemetry Cpu, MemoryTelemetry Memory, DiskTelemetry Disk, NetworkTelemetry Network, GpuTelemetry Gpu, bool IsPartial, string StatusMessage)
{
    /// <summary>
    /// The snapshot is flagged partial and carries the caller's message. Apart from the processor
    /// counts and a disconnected network, every reading is null.
    /// </summary>
    public static TelemetrySnapshot Unavailable(TimeSpan elapsed, string message)
    {
        return new TelemetrySnapshot(
            DateTimeOffset.Now,
            elapsed,
            new CpuTelemetry(
                null,
                Environment.ProcessorCount / 2, // Approximate inference
                Environment.ProcessorCount,
                null,
                null,
                null,
                null,
                null),
            new MemoryTelemetry(null, null, null, null),
            new DiskTelemetry(null, null, null, null, null, null, null, null),
            new NetworkTelemetry(null, null, null, false, null, null, null, null),
            new GpuTelemetry(null, null, null),
            true,
            message);
    }
}
