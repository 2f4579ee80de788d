/*
 * Records, before provisioning, which WLAN connection the machine had so that it can be compared
 * with the network later. It picks one Wi-Fi adapter, preferring one that is up, and returns
 * NotRequired with full confidence when no adapter exists or the chosen one is down. Otherwise it
 * reads SSID and profile from netsh and runs a live observation with the internet probe. The
 * result is Verified only when both fields are found; a read failure gives confidence 0 and a
 * missing field gives 0.4.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using SyriLio.Platform.Engines.Assessment;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.NetworkDiagnostics;

public sealed record WlanIntentEvidence(
    WlanConnectionIntent Intent,
    AssessmentEvidenceDisposition EvidenceDisposition,
    string Detail,
    double Confidence);

/// <summary>
/// Credential-blind WLAN intent before provisioning: which wireless interface is associated with which
/// SSID and profile (from <c>netsh wlan show interfaces</c>), and whether the machine reached outside.
/// No key material is read. A machine without WLAN needs no WLAN restoration.
/// </summary>
public static class WindowsWlanIntentEvidenceProvider
{
    public static async Task<WlanIntentEvidence> CaptureAsync(CancellationToken cancellationToken)
    {
        // OrderByDescending on a bool puts true first, so an up adapter wins; equal adapters keep
        // their enumeration order because the sort is stable.
        var wireless = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .OrderByDescending(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .FirstOrDefault();
        // CapturedUtc is set before any early return, so every returned intent carries its capture
        // time.
        var intent = new WlanConnectionIntent { CapturedUtc = DateTimeOffset.UtcNow };
        if (wireless is null)
            return new WlanIntentEvidence(intent, AssessmentEvidenceDisposition.NotRequired, "No WLAN interface is present; wired recovery applies.", 1.0);

        intent.InterfaceAlias = wireless.Name;
        intent.InterfaceGuid = wireless.Id;
        // The index comes from the IPv4 properties and stays null when the adapter has none.
        intent.InterfaceIndex = wireless.GetIPProperties().GetIPv4Properties()?.Index;
        intent.WasConnected = wireless.OperationalStatus == OperationalStatus.Up;
        if (!intent.WasConnected)
            return new WlanIntentEvidence(intent, AssessmentEvidenceDisposition.NotRequired, $"{wireless.Name} is not associated; no WLAN connection needs restoring.", 1.0);

        string output;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh.exe", "wlan show interfaces")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("netsh.exe could not be started.");
            output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A start or read failure keeps the interface fields already filled in but gives zero
            // confidence; cancellation is not caught and propagates.
            return new WlanIntentEvidence(intent, AssessmentEvidenceDisposition.InsufficientEvidence, "WLAN association could not be read: " + exception.Message, 0);
        }

        intent.Ssid = Field(output, "SSID");
        intent.ProfileName = Field(output, "Profile");
        // The full observation, including the external witness, only sets HadExternalConnectivity;
        // it does not change the disposition or the confidence.
        intent.HadExternalConnectivity = (await LiveNetworkTruthObserver.ObserveAsync(cancellationToken, includeInternetProbe: true)).ExternalConnectivityVerified;
        return string.IsNullOrWhiteSpace(intent.Ssid) || string.IsNullOrWhiteSpace(intent.ProfileName)
            ? new WlanIntentEvidence(intent, AssessmentEvidenceDisposition.InsufficientEvidence, $"{wireless.Name} is up but its SSID or profile was not reported.", 0.4)
            : new WlanIntentEvidence(intent, AssessmentEvidenceDisposition.Verified,
                $"{wireless.Name} associated with '{intent.Ssid}' (profile '{intent.ProfileName}'); external connectivity {(intent.HadExternalConnectivity ? "verified" : "not verified")}.", 1.0);
    }

    /// <summary>
    /// Unlike the observer's SSID parser, the label before the first colon must equal the name
    /// exactly, ignoring case. So 'SSID : Home' gives Home, while 'BSSID : …' or any longer label
    /// is skipped. The first non-empty value wins, and null is returned when there is none.
    /// </summary>
    private static string? Field(string output, string name) =>
        output.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith(name, StringComparison.OrdinalIgnoreCase) && line.Contains(':'))
            .Where(line => line[..line.IndexOf(':')].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
            .FirstOrDefault(value => value.Length > 0);
}
