/*
 * Holds one reading of a WLAN interface's connection state, with flags for which facts could be
 * observed.
 */
namespace SyriLio.Platform.Engines.NetworkDiagnostics;

public sealed record WlanLiveConnectionObservation(
    bool InterfacePresent,
    bool AssociationObservable,
    bool Associated,
    bool IdentityObservable,
    string? InterfaceAlias,
    string? InterfaceGuid,
    string? Ssid,
    string? ProfileName,
    string Detail)
{
    /// <summary>
    /// Builds an observation with every flag false and every value null, keeping only the detail
    /// text.
    /// </summary>
    public static WlanLiveConnectionObservation Unknown(string detail)
        => new(false, false, false, false, null, null, null, null, detail);
}
