/*
 * Describes what changed between two snapshots. Devices are compared as sets of text fingerprints,
 * and identity and security state are compared by equality. With no previous snapshot the result
 * is an initial delta. Fingerprints use different fields from the correlation engine's merge keys,
 * including capacity and size.
 */
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Correlation;

internal static class HardwareDeltaComparer
{
    public static HardwareDelta Compare(HardwareTruthSnapshot? previous, HardwareTruthSnapshot current)
    {
        if (previous is null)
        {
            return HardwareDelta.Initial(current.TimestampUtc);
        }

        var oldSet = Fingerprints(previous);
        var newSet = Fingerprints(current);

        // Sorted so the added and removed lists come out in a stable order between runs.
        var added = newSet.Except(oldSet, StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
        var removed = oldSet.Except(newSet, StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();

        var identity = new List<string>();

        // Static object.Equals tolerates null on either side, then defers to the type's own
        // Equals.
        if (!Equals(previous.Computer, current.Computer))
        {
            identity.Add("Computer identity changed");
        }

        if (!Equals(previous.Firmware, current.Firmware))
        {
            identity.Add("Firmware identity changed");
        }

        if (!Equals(previous.OperatingSystem, current.OperatingSystem))
        {
            identity.Add("Operating system identity changed");
        }

        // Compared with the type's == operator rather than Equals.
        if (previous.Tpm != current.Tpm)
        {
            identity.Add("TPM state changed");
        }

        if (previous.SecureBoot != current.SecureBoot)
        {
            identity.Add("Secure Boot state changed");
        }

        return new HardwareDelta(
            current.TimestampUtc,
            added,
            removed,
            identity);
    }

    /// <summary>
    /// A category prefix keeps identical identifiers in different categories apart. The set ignores
    /// case, so fingerprints that differ only in case count once.
    /// </summary>
    private static HashSet<string> Fingerprints(HardwareTruthSnapshot s)
    {
        var output = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var x in s.Processors)
        {
            output.Add("CPU:" + x.ProcessorId + ":" + x.Name);
        }

        foreach (var x in s.Memory)
        {
            output.Add($"RAM:{x.Bank}:{x.SerialNumber}:{x.CapacityBytes}");
        }

        foreach (var x in s.Storage)
        {
            // Size is part of the fingerprint, so a disk whose reported SizeBytes changes from 500
            // to 512 shows as one removed and one added entry.
            output.Add($"DISK:{x.PnpDeviceId}:{x.DeviceId}:{x.SizeBytes}");
        }

        foreach (var x in s.Graphics)
        {
            output.Add("GPU:" + x.PnpDeviceId + ":" + x.Name);
        }

        foreach (var x in s.NetworkDevices)
        {
            // NICs are keyed by MAC address and name only, so a PnP device ID change alone is not
            // reported.
            output.Add("NIC:" + x.MacAddress + ":" + x.Name);
        }

        foreach (var x in s.UsbDevices)
        {
            output.Add("USB:" + x.PnpDeviceId);
        }

        return output;
    }
}
