/*
 * Holds the result of one discovery pass over network adapters, linked to a hardware-truth
 * snapshot id. From its adapter list it derives whether discovery is established, and it also
 * counts Ethernet, Wi-Fi and active adapters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Models;

public sealed record AssuredDriverDiscoverySnapshot(
    Guid SnapshotId,
    Guid HardwareTruthSnapshotId,

    DateTime TimestampUtc,
    TimeSpan Duration,

    IReadOnlyList<NetworkDriverIdentity> Adapters,

    double DiscoveryConfidence,
    IReadOnlyList<string> Warnings)
{
    public bool Established
    {
        get
        {
            // Only adapters with a non-blank InterfaceId are judged. Entries without one are
            // skipped, not counted as failures.
            NetworkDriverIdentity[] physicalAdapters =
                Adapters
                    .Where(adapter =>
                        !string.IsNullOrWhiteSpace(
                            adapter.InterfaceId))
                    .ToArray();

            // An empty or all-blank list returns false, because All would otherwise return true
            // with nothing to check.
            if (physicalAdapters.Length == 0)
            {
                return false;
            }

            // Every kept adapter needs confidence of at least 0.85, a PNP device id and at least
            // one hardware id. For example, a single adapter at 0.84 makes the whole snapshot
            // unestablished.
            return physicalAdapters
                .All(adapter =>
                    adapter.Confidence >= 0.85 &&
                    !string.IsNullOrWhiteSpace(
                        adapter.PnpDeviceId) &&
                    adapter.HardwareIds.Count > 0);
        }
    }

    /// <summary>
    /// These counts cover every adapter, including those Established skips.
    /// </summary>
    public int EthernetCount =>
        Adapters.Count(adapter =>
            adapter.AdapterKind == NetworkAdapterKind.Ethernet);

    public int WiFiCount =>
        Adapters.Count(adapter =>
            adapter.AdapterKind == NetworkAdapterKind.WiFi);

    public int ActiveCount =>
        Adapters.Count(adapter =>
            adapter.IsActive);
}
