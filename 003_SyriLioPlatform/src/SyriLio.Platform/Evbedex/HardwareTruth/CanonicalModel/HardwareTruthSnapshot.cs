/*
 * Holds one immutable snapshot of discovered hardware, firmware, operating system and security
 * identities, together with the provider observations, a confidence score and a delta. Established
 * reports whether discovery has a basis, which the extension method decides by scanning the
 * observations for a success.
 */
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;

public sealed record HardwareTruthSnapshot(
    Guid SnapshotId,
    DateTime TimestampUtc,
    TimeSpan DiscoveryDuration,
    ComputerIdentity Computer,
    FirmwareIdentity Firmware,
    OperatingSystemIdentity OperatingSystem,
    IReadOnlyList<ProcessorIdentity> Processors,
    IReadOnlyList<MemoryModuleIdentity> Memory,
    IReadOnlyList<StorageDeviceIdentity> Storage,
    IReadOnlyList<GraphicsDeviceIdentity> Graphics,
    IReadOnlyList<NetworkDeviceIdentity> NetworkDevices,
    IReadOnlyList<UsbDeviceIdentity> UsbDevices,
    TpmIdentity Tpm,
    SecureBootIdentity SecureBoot,
    IReadOnlyList<SensorIdentity> Sensors,
    IReadOnlyList<ProviderObservation> ProviderObservations,
    double DiscoveryConfidence,
    HardwareDelta Delta)
{
    /// <summary>
    /// True only when at least one provider observation succeeded, whatever the other fields hold.
    /// </summary>
    public bool Established
    {
        get
        {
            // An empty list gives false.
            return ProviderObservations.Count > 0 && ProviderObservations.ExistsSuccessful();
        }
    }
}

internal static class ProviderObservationExtensions
{
    /// <summary>
    /// Stops at the first observation whose Success is true; if none is true, the whole list is
    /// scanned and the result is false.
    /// </summary>
    public static bool ExistsSuccessful(this IReadOnlyList<ProviderObservation> observations)
    {
        foreach (var observation in observations)
        {
            if (observation.Success)
            {
                return true;
            }
        }

        return false;
    }
}
