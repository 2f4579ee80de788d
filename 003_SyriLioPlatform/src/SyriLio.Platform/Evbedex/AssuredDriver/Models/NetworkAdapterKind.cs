/*
 * Classifies network adapters as Ethernet, Wi-Fi or unknown; Unknown is the default.
 */
namespace SyriLio.Platform.Evbedex.AssuredDriver.Models;

public enum NetworkAdapterKind
{
    Unknown,
    Ethernet,
    WiFi
}
