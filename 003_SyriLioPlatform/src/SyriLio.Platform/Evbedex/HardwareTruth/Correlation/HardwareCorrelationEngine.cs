/*
 * Merges a list of discovery fragments into one hardware snapshot and compares it with the
 * previous snapshot. Single-valued identities (computer, firmware, operating system, TPM, Secure
 * Boot) come from the first fragment that supplies one; otherwise they fall back to runtime
 * environment values or fixed placeholders. Device lists from all fragments are joined and
 * deduplicated per category. A confidence score comes from the fragment observations. The snapshot
 * is built with an initial delta first, because HardwareDeltaComparer needs the finished snapshot
 * before the real delta can replace it.
 */
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;
using SyriLio.Platform.Evbedex.HardwareTruth.Discovery;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Correlation;

public sealed class HardwareCorrelationEngine
{
    public HardwareTruthSnapshot Correlate(
        IReadOnlyList<HardwareDiscoveryFragment> fragments,
        HardwareTruthSnapshot? previous,
        DateTime startedUtc,
        TimeSpan duration)
    {
        // Fragment order decides which identity is used: later non-null values are ignored.
        var computer = fragments.Select(f => f.Computer).FirstOrDefault(x => x is not null)
            ?? new ComputerIdentity("Unknown", "Unknown", Environment.MachineName, "Unknown");

        var firmware = fragments.Select(f => f.Firmware).FirstOrDefault(x => x is not null)
            ?? new FirmwareIdentity("Unknown", "Unknown", "", "", "");

        var os = fragments.Select(f => f.OperatingSystem).FirstOrDefault(x => x is not null)
            ?? new OperatingSystemIdentity(
                Environment.OSVersion.VersionString,
                Environment.OSVersion.Version.ToString(),
                Environment.OSVersion.Version.Build.ToString(),
                Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
                "");

        // A fragment with a null list adds no devices rather than failing. These sequences are
        // lazy, so they are only enumerated inside Merge.
        var processors = fragments.SelectMany(f => f.Processors ?? Array.Empty<ProcessorIdentity>());
        var memory = fragments.SelectMany(f => f.Memory ?? Array.Empty<MemoryModuleIdentity>());
        var storage = fragments.SelectMany(f => f.Storage ?? Array.Empty<StorageDeviceIdentity>());
        var graphics = fragments.SelectMany(f => f.Graphics ?? Array.Empty<GraphicsDeviceIdentity>());
        var network = fragments.SelectMany(f => f.Network ?? Array.Empty<NetworkDeviceIdentity>());
        var usb = fragments.SelectMany(f => f.Usb ?? Array.Empty<UsbDeviceIdentity>());
        var sensors = fragments.SelectMany(f => f.Sensors ?? Array.Empty<SensorIdentity>());

        var tpm = fragments.Select(f => f.Tpm).FirstOrDefault(x => x is not null)
            ?? new TpmIdentity(false, false, false, false, "", "");

        var secureBoot = fragments.Select(f => f.SecureBoot).FirstOrDefault(x => x is not null)
            ?? new SecureBootIdentity(false, false, "Unknown");

        var observations = fragments.Select(f => f.Observation).ToArray();

        // Average confidence is scaled down until at least four observations succeed, e.g. average
        // 0.8 with 2 successes gives 0.8 × 0.5 = 0.4, while 5 successes give 0.8.
        var confidence = observations.Length == 0
            ? 0d
            : Math.Round(observations.Average(x => x.Confidence) * Math.Min(1d, observations.Count(x => x.Success) / 4d), 3);

        var snapshot = new HardwareTruthSnapshot(
            Guid.NewGuid(),
            startedUtc + duration,
            duration,
            computer,
            firmware,
            os,
            Merge(processors, x => x.ProcessorId + "|" + x.Name),
            Merge(memory, x => $"{x.Bank}|{x.SerialNumber}|{x.PartNumber}"),
            Merge(storage, x => $"{x.PnpDeviceId}|{x.DeviceId}|{x.Model}"),
            Merge(graphics, x => x.PnpDeviceId + "|" + x.Name),
            Merge(network, x => $"{x.MacAddress}|{x.PnpDeviceId}|{x.Name}"),
            Merge(usb, x => x.PnpDeviceId),
            tpm,
            secureBoot,
            Merge(sensors, x => x.Identifier),
            observations,
            confidence,
            HardwareDelta.Initial(startedUtc + duration));

        return snapshot with { Delta = HardwareDeltaComparer.Compare(previous, snapshot) };
    }

    /// <summary>
    /// Drops nulls, then groups by a case-insensitive key and keeps the first occurrence. For
    /// example, keys "Bank0|AB12|X" and "BANK0|ab12|x" collapse into one entry. Null key parts
    /// become empty text, so devices missing an identifier can merge together.
    /// </summary>
    private static T[] Merge<T>(IEnumerable<T> values, Func<T, string> keySelector) =>
        values
            .Where(x => x is not null)
            .GroupBy(keySelector, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToArray();
}
