/*
 * Builds a list of network driver identities for physical Ethernet and Wi-Fi adapters by matching
 * a Hardware Truth snapshot against two WMI queries that are read through reflection. Discover
 * first loads adapter rows and signed-driver rows into case-insensitive dictionaries. For each
 * qualifying snapshot device it scores the adapter rows, uses the chosen adapter's PNP ID to score
 * the driver rows, and then assembles an identity with a confidence value. Driver rows that no
 * snapshot device claimed are added afterwards with a fixed confidence. A warnings list is passed
 * through the readers and matchers and returned with the results, so a failed query or an
 * ambiguous match gives thinner output instead of an exception.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Discovery;

internal static class NetworkDriverDiscovery
{
    /// <summary>
    /// Assembly-qualified name resolved at runtime, so the code needs no compile-time
    /// System.Management reference; when that assembly cannot be loaded, ReadWmiRows adds a warning
    /// instead.
    /// </summary>
    private const string ManagementSearcherType = "System.Management.ManagementObjectSearcher, System.Management";

    /// <summary>
    /// Results come back with active adapters first, then ordered by adapter kind, then by device
    /// name ignoring case.
    /// </summary>
    public static (IReadOnlyList<NetworkDriverIdentity> Results, IReadOnlyList<string> Warnings) Discover(HardwareTruthSnapshot hardwareTruth)
    {
        var warnings = new List<string>();
        // Both WMI reads run once, up front, and each device lookup below scans these in-memory
        // rows. If WMI is unavailable, both lists are empty, no adapter or driver matches, and
        // every device gets the weakest explanation.
        var adapters = ReadWmiRows(
            "SELECT GUID, MACAddress, PNPDeviceID, Name, NetConnectionID, PhysicalAdapter FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True",
            ["GUID", "MACAddress", "PNPDeviceID", "Name", "NetConnectionID", "PhysicalAdapter"],
            "network-adapter identity",
            warnings);
        var drivers = ReadWmiRows(
            "SELECT DeviceName, DeviceID, HardWareID, Manufacturer, DriverProviderName, DriverVersion, DriverDate, InfName, IsSigned, DeviceClass FROM Win32_PnPSignedDriver WHERE DeviceClass='NET'",
            ["DeviceName", "DeviceID", "HardWareID", "Manufacturer", "DriverProviderName", "DriverVersion", "DriverDate", "InfName", "IsSigned", "DeviceClass"],
            "signed-driver inventory",
            warnings);
        var results = new List<NetworkDriverIdentity>();

        // Only snapshot devices that are marked physical, match no virtual-name term, and can be
        // classed as Wi-Fi or Ethernet from their own text are correlated here.
        foreach (var networkDevice in hardwareTruth.NetworkDevices.Where(device => device.Physical).Where(IsSupportedNetworkAdapter))
        {
            var adapter = FindNetworkAdapter(networkDevice, adapters, warnings);
            // The adapter's PNPDeviceID links to the driver rows. With no adapter match, Read
            // returns null and FirstMeaningful gives an empty string, so driver scoring then
            // relies on the snapshot's own PNP ID and names.
            var resolvedPnpId = FirstMeaningful(Read(adapter, "PNPDeviceID"));
            var driver = FindBestDriver(networkDevice, resolvedPnpId, drivers, warnings);
            // Kind combines the snapshot text with the matched driver's DeviceName, so a driver
            // name containing a Wi-Fi term yields WiFi even when the snapshot text alone only
            // suggested Ethernet.
            var kind = DetermineKind(networkDevice, driver);
            // The PNP identity falls back in order: the driver's DeviceID, then the adapter's PNP
            // ID, then the first VEN_ or VID_ entry in the driver's HardWareID list.
            var resolvedPnp = FirstMeaningful(Read(driver, "DeviceID"), resolvedPnpId, FirstHardwareId(Read(driver, "HardWareID")));
            var hardwareIds = ParseHardwareIds(Read(driver, "HardWareID"), resolvedPnp);
            var driverRead = driver is not null;
            var confidence = CalculateConfidence(networkDevice, adapter, driver, hardwareIds, resolvedPnp);
            // Three explanations are possible: a driver was matched; an adapter was matched whose
            // PNP ID carries VEN_ or VID_ but no driver was uniquely matched; or anything else.
            var explanation = driverRead
                ? "Correlated from live network evidence to Windows adapter identity, then to PNP identity and signed-driver inventory."
                : adapter is not null && IsAcquisitionGradeHardwareId(resolvedPnpId)
                    ? "Interface identity reached a PNP device, but signed-driver metadata was not uniquely correlated."
                    : "Hardware Truth adapter found; acquisition-grade PNP identity was not confidently correlated.";

            // An adapter is active when it is enabled and holds at least one IP address. The GUID
            // comes only from the WMI adapter row and is empty when no adapter matched.
            results.Add(new NetworkDriverIdentity(
                FirstMeaningful(Read(driver, "DeviceName"), Read(adapter, "Name"), networkDevice.Description, networkDevice.Name),
                FirstMeaningful(Read(driver, "Manufacturer"), InferManufacturer(networkDevice.Description)),
                kind,
                FirstMeaningful(Read(adapter, "GUID")),
                networkDevice.MacAddress,
                resolvedPnp,
                hardwareIds,
                FirstMeaningful(Read(driver, "DriverProviderName"), "Unknown"),
                FirstMeaningful(Read(driver, "DriverVersion"), "Unknown"),
                ParseWmiDate(Read(driver, "DriverDate")),
                FirstMeaningful(Read(driver, "InfName"), "Unknown"),
                networkDevice.Physical,
                networkDevice.Enabled,
                networkDevice.Enabled && networkDevice.IpAddresses.Count > 0,
                ParseBoolean(Read(driver, "IsSigned")),
                confidence,
                explanation));
        }

        // This second pass adds NET-class driver rows that are not already represented, compared
        // through IdentifiersMatch against each result's PNP ID.
        foreach (var driver in drivers.Where(IsNetworkDriver))
        {
            var deviceId = FirstMeaningful(Read(driver, "DeviceID"), FirstHardwareId(Read(driver, "HardWareID")));
            if (results.Any(result => IdentifiersMatch(result.PnpDeviceId, deviceId)))
            {
                continue;
            }

            var name = FirstMeaningful(Read(driver, "DeviceName"), "Unknown network adapter");
            var kind = DetermineKind(null, driver);
            // Drivers whose name gives no Wi-Fi or Ethernet kind, or whose name matches a virtual
            // or filter term, are skipped.
            if (kind == NetworkAdapterKind.Unknown || IsVirtual(name))
            {
                continue;
            }

            var hardwareIds = ParseHardwareIds(Read(driver, "HardWareID"), deviceId);
            // With no live device behind them, these entries have no GUID or MAC and are marked
            // physical but neither enabled nor active. Their confidence is fixed: 0.78 when a VEN_
            // or VID_ hardware ID exists, otherwise 0.62.
            results.Add(new NetworkDriverIdentity(
                name,
                FirstMeaningful(Read(driver, "Manufacturer"), InferManufacturer(name)),
                kind,
                string.Empty,
                string.Empty,
                deviceId,
                hardwareIds,
                FirstMeaningful(Read(driver, "DriverProviderName"), "Unknown"),
                FirstMeaningful(Read(driver, "DriverVersion"), "Unknown"),
                ParseWmiDate(Read(driver, "DriverDate")),
                FirstMeaningful(Read(driver, "InfName"), "Unknown"),
                true,
                false,
                false,
                ParseBoolean(Read(driver, "IsSigned")),
                hardwareIds.Count > 0 ? 0.78 : 0.62,
                "Discovered in Windows signed-driver inventory without a live Hardware Truth correlation."));
        }

        // This warning is added only when neither pass produced anything; the empty array is still
        // returned.
        if (results.Count == 0)
        {
            warnings.Add("Driver Truth did not identify a physical Ethernet or Wi-Fi adapter with confidence.");
        }

        return (results.OrderByDescending(adapter => adapter.IsActive).ThenBy(adapter => adapter.AdapterKind).ThenBy(adapter => adapter.DeviceName, StringComparer.OrdinalIgnoreCase).ToArray(), warnings);
    }

    /// <summary>
    /// Runs one WMI query through reflection on ManagementObjectSearcher and returns one
    /// case-insensitive dictionary per result object, holding only the named properties. Each setup
    /// failure adds a warning naming inventoryName and returns an empty list. An exception partway
    /// through enumeration is caught, and the rows gathered before it are still returned.
    /// </summary>
    private static List<Dictionary<string, string>> ReadWmiRows(string query, IReadOnlyList<string> propertyNames, string inventoryName, List<string> warnings)
    {
        var rows = new List<Dictionary<string, string>>();
        try
        {
            var searcherType = Type.GetType(ManagementSearcherType, throwOnError: false);
            if (searcherType is null)
            {
                warnings.Add($"System.Management is unavailable; Driver Truth could not read {inventoryName}.");
                return rows;
            }

            if (Activator.CreateInstance(searcherType, query) is not { } searcher)
            {
                warnings.Add($"Windows {inventoryName} could not be initialized.");
                return rows;
            }

            using (searcher as IDisposable)
            {
                // Get is looked up by name and a zero-parameter count, so any other Get overloads
                // are ignored.
                var get = searcherType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .SingleOrDefault(method => string.Equals(method.Name, "Get", StringComparison.Ordinal) && method.GetParameters().Length == 0);
                if (get is null)
                {
                    warnings.Add($"Windows {inventoryName} did not expose the expected parameterless Get method.");
                    return rows;
                }

                if (get.Invoke(searcher, null) is not System.Collections.IEnumerable results)
                {
                    warnings.Add($"Windows returned no enumerable {inventoryName}.");
                    return rows;
                }

                foreach (var item in results)
                {
                    // Each result object is disposed as soon as its properties are copied, when it
                    // implements IDisposable.
                    using var disposable = item as IDisposable;
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var propertyName in propertyNames)
                    {
                        // GetValue gives null for a missing or unreadable property, so every row
                        // holds every requested key, possibly with a null value.
                        row[propertyName] = GetValue(item, propertyName);
                    }

                    rows.Add(row);
                }
            }
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the invoked Get in TargetInvocationException;
            // unwrapping puts the underlying WMI message into the warning.
            var inner = Unwrap(ex);
            warnings.Add($"Windows {inventoryName} enrichment failed honestly: {inner.Message}");
        }

        return rows;
    }

    private static Exception Unwrap(Exception exception)
        => exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;

    /// <summary>
    /// Reads item.Properties[propertyName].Value through reflection, picking the indexer named Item
    /// that takes a single string. Array values, such as a driver's HardWareID list, are joined
    /// with '|' after dropping nulls; that is the separator ParseHardwareIds and FirstHardwareId
    /// split on. Scalars are converted with invariant culture, and any exception yields null.
    /// </summary>
    private static string? GetValue(object item, string propertyName)
    {
        try
        {
            var properties = item.GetType().GetProperty("Properties")?.GetValue(item);
            if (properties is null)
            {
                return null;
            }

            var indexer = properties.GetType().GetProperties()
                .FirstOrDefault(candidate => string.Equals(candidate.Name, "Item", StringComparison.Ordinal)
                    && candidate.GetIndexParameters() is [{ ParameterType: { } parameterType }] && parameterType == typeof(string));
            var property = indexer?.GetValue(properties, [propertyName]);
            var value = property?.GetType().GetProperty("Value")?.GetValue(property);
            if (value is Array values)
            {
                return string.Join("|", values.Cast<object?>().Where(entry => entry is not null));
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scores every adapter row against the snapshot device, keeps rows scoring 80 or more sorted
    /// highest first, and returns one only when its top score is not shared.
    /// </summary>
    private static Dictionary<string, string>? FindNetworkAdapter(
        NetworkDeviceIdentity networkDevice,
        IReadOnlyList<Dictionary<string, string>> adapters,
        List<string> warnings)
    {
        var mac = NormalizeMac(networkDevice.MacAddress);
        var candidates = adapters
            .Select(adapter => new { Adapter = adapter, Score = AdapterMatchScore(networkDevice, mac, adapter) })
            .Where(candidate => candidate.Score >= 80)
            .OrderByDescending(candidate => candidate.Score)
            .ToArray();

        return SelectUniqueBest(
            candidates,
            candidate => candidate.Score,
            candidate => candidate.Adapter,
            candidate => FirstMeaningful(Read(candidate.Adapter, "PNPDeviceID"), Read(candidate.Adapter, "Name")),
            $"network-adapter identity for '{networkDevice.Description}'",
            warnings);
    }

    /// <summary>
    /// Weights are 150 for a matching MAC, 45 for an exact adapter name or 20 for a substring
    /// match, and 35 for an exact NetConnectionID. A MAC match alone passes the 80 threshold.
    /// Without a MAC, an exact name plus the connection ID gives 45 + 35 = 80 and passes, while a
    /// substring name plus the connection ID gives 20 + 35 = 55 and fails.
    /// </summary>
    private static int AdapterMatchScore(NetworkDeviceIdentity networkDevice, string mac, Dictionary<string, string> adapter)
    {
        var score = 0;
        // An empty normalized MAC never counts, so a device without a MAC cannot gain 150 from an
        // adapter row that also lacks one.
        if (mac.Length > 0 && mac == NormalizeMac(Read(adapter, "MACAddress")))
        {
            score += 150;
        }

        if (ExactTextMatch(networkDevice.Description, Read(adapter, "Name")))
        {
            score += 45;
        }
        else if (TextMatch(networkDevice.Description, Read(adapter, "Name")))
        {
            score += 20;
        }

        if (ExactTextMatch(networkDevice.Name, Read(adapter, "NetConnectionID")))
        {
            score += 35;
        }

        return score;
    }

    private static Dictionary<string, string>? FindBestDriver(
        NetworkDeviceIdentity networkDevice,
        string? correlatedPnpId,
        IReadOnlyList<Dictionary<string, string>> drivers,
        List<string> warnings)
    {
        // Driver rows need a score of at least 35. A description substring alone (25) fails, while
        // a description substring plus a name substring (25 + 15 = 40) passes.
        var candidates = drivers
            .Select(driver => new { Driver = driver, Score = DriverMatchScore(networkDevice, correlatedPnpId, driver) })
            .Where(candidate => candidate.Score >= 35)
            .OrderByDescending(candidate => candidate.Score)
            .ToArray();

        return SelectUniqueBest(
            candidates,
            candidate => candidate.Score,
            candidate => candidate.Driver,
            candidate => FirstMeaningful(Read(candidate.Driver, "DeviceID"), Read(candidate.Driver, "DeviceName")),
            $"signed-driver identity for '{networkDevice.Description}'",
            warnings);
    }

    /// <summary>
    /// Expects candidates already sorted by descending score, so the first element holds the best
    /// score. If two or more candidates share that score, a warning lists their distinct non-blank
    /// identities and null is returned rather than picking one. An empty list returns null without
    /// a warning.
    /// </summary>
    private static Dictionary<string, string>? SelectUniqueBest<T>(
        IReadOnlyList<T> candidates,
        Func<T, int> scoreSelector,
        Func<T, Dictionary<string, string>> resultSelector,
        Func<T, string?> identitySelector,
        string subject,
        List<string> warnings)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        var bestScore = scoreSelector(candidates[0]);
        var bestCandidates = candidates.Where(candidate => scoreSelector(candidate) == bestScore).ToArray();
        if (bestCandidates.Length > 1)
        {
            var identities = string.Join(", ", bestCandidates.Select(identitySelector).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase));
            warnings.Add($"Driver Truth declined an ambiguous {subject}. Candidates: {identities}");
            return null;
        }

        return resultSelector(bestCandidates[0]);
    }

    /// <summary>
    /// The correlated PNP ID carries the most weight: matching both DeviceID and HardWareID gives
    /// 250 + 225 = 475. The snapshot's own PNP ID adds 100 and 90, and name matches add less.
    /// Within each name field, an exact match and a substring match are exclusive.
    /// </summary>
    private static int DriverMatchScore(NetworkDeviceIdentity networkDevice, string? correlatedPnpId, Dictionary<string, string> driver)
    {
        var score = 0;
        var deviceId = Read(driver, "DeviceID") ?? string.Empty;
        var hardwareId = Read(driver, "HardWareID") ?? string.Empty;
        var name = Read(driver, "DeviceName") ?? string.Empty;

        if (IdentifiersMatch(correlatedPnpId, deviceId))
        {
            score += 250;
        }

        if (IdentifiersMatch(correlatedPnpId, hardwareId))
        {
            score += 225;
        }

        if (IdentifiersMatch(networkDevice.PnpDeviceId, deviceId))
        {
            score += 100;
        }

        if (IdentifiersMatch(networkDevice.PnpDeviceId, hardwareId))
        {
            score += 90;
        }

        if (ExactTextMatch(networkDevice.Description, name))
        {
            score += 60;
        }
        else if (TextMatch(networkDevice.Description, name))
        {
            score += 25;
        }

        if (ExactTextMatch(networkDevice.Name, name))
        {
            score += 45;
        }
        else if (TextMatch(networkDevice.Name, name))
        {
            score += 15;
        }

        return score;
    }

    /// <summary>
    /// Compares after keeping only letters and digits in upper case, so PCI\VEN_ABCD&amp;DEV_1234
    /// becomes PCIVENABCDDEV1234, then accepts containment in either direction. Both normalized
    /// values must be longer than five characters, so empty or very short IDs never match.
    /// </summary>
    private static bool IdentifiersMatch(string? left, string? right)
    {
        var normalizedLeft = NormalizeIdentifier(left);
        var normalizedRight = NormalizeIdentifier(right);
        return normalizedLeft.Length > 5
            && normalizedRight.Length > 5
            && (normalizedLeft.Contains(normalizedRight, StringComparison.OrdinalIgnoreCase) || normalizedRight.Contains(normalizedLeft, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeIdentifier(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Keeps only hex digits in upper case, so aa:bb:cc:dd:ee:ff and AA-BB-CC-DD-EE-FF both become
    /// AABBCCDDEEFF.
    /// </summary>
    private static string NormalizeMac(string? value)
        => new((value ?? string.Empty).Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    private static bool ExactTextMatch(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches when either string contains the other, ignoring case; blank text on either side
    /// never matches.
    /// </summary>
    private static bool TextMatch(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
            && (left.Contains(right, StringComparison.OrdinalIgnoreCase) || right.Contains(left, StringComparison.OrdinalIgnoreCase));

    private static bool IsSupportedNetworkAdapter(NetworkDeviceIdentity device)
    {
        var text = $"{device.Name} {device.Description} {device.AdapterType}";
        return !IsVirtual(text) && DetermineKind(device, null) != NetworkAdapterKind.Unknown;
    }

    private static bool IsNetworkDriver(Dictionary<string, string> driver)
        => string.Equals(Read(driver, "DeviceClass"), "NET", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive substring test against terms for virtual, tunnel, Bluetooth and filter
    /// components. The spaces in ' tap' and 'wfp ' mean those entries only match with a space on
    /// that side.
    /// </summary>
    private static bool IsVirtual(string text)
        => new[]
        {
            "virtual", "vpn", " tap", "tunnel", "loopback", "bluetooth", "wan miniport", "hyper-v", "vmware",
            "kernel debug", "packet scheduler", "qos", "lightweight filter", "light weight filter", "wfp ", "native wifi filter", "filter driver"
        }.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Wi-Fi terms are tested before Ethernet terms, so 'Wireless Network Adapter' is classed as
    /// WiFi even though 'network adapter' is an Ethernet term. A null device or driver adds only
    /// empty text.
    /// </summary>
    private static NetworkAdapterKind DetermineKind(NetworkDeviceIdentity? device, Dictionary<string, string>? driver)
    {
        var text = $"{device?.Name} {device?.Description} {device?.AdapterType} {Read(driver, "DeviceName")}";
        if (text.Contains("wireless", StringComparison.OrdinalIgnoreCase)
            || text.Contains("wi-fi", StringComparison.OrdinalIgnoreCase)
            || text.Contains("wifi", StringComparison.OrdinalIgnoreCase)
            || text.Contains("802.11", StringComparison.OrdinalIgnoreCase))
        {
            return NetworkAdapterKind.WiFi;
        }

        if (text.Contains("ethernet", StringComparison.OrdinalIgnoreCase)
            || text.Contains("gigabit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("network connection", StringComparison.OrdinalIgnoreCase)
            || text.Contains("network adapter", StringComparison.OrdinalIgnoreCase))
        {
            return NetworkAdapterKind.Ethernet;
        }

        return NetworkAdapterKind.Unknown;
    }

    /// <summary>
    /// Splits the '|'-joined HardWareID value and keeps distinct VEN_ or VID_ entries. Only when
    /// none remain does it fall back to the single fallback ID, and only if that ID qualifies
    /// itself.
    /// </summary>
    private static IReadOnlyList<string> ParseHardwareIds(string? value, string? fallback)
    {
        var ids = (value ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(IsAcquisitionGradeHardwareId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (ids.Length > 0)
        {
            return ids;
        }

        return IsAcquisitionGradeHardwareId(fallback) ? [fallback!] : Array.Empty<string>();
    }

    private static string FirstHardwareId(string? value)
        => (value ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(IsAcquisitionGradeHardwareId) ?? string.Empty;

    /// <summary>
    /// VEN_ marks a PCI vendor ID and VID_ a USB vendor ID; IDs lacking both are not treated as
    /// specific to a piece of hardware.
    /// </summary>
    private static bool IsAcquisitionGradeHardwareId(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && (value.Contains("VEN_", StringComparison.OrdinalIgnoreCase) || value.Contains("VID_", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads only the first eight characters of the WMI datetime as yyyyMMdd and discards the time
    /// and offset. The result is midnight UTC; shorter or unparsable text gives null.
    /// </summary>
    private static DateTime? ParseWmiDate(string? value)
        => string.IsNullOrWhiteSpace(value) || value.Length < 8
            ? null
            : DateTime.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : null;

    /// <summary>
    /// Only text that bool.TryParse reads as true (case-insensitive 'true') counts; null, blank or
    /// any other text is false.
    /// </summary>
    private static bool ParseBoolean(string? value)
        => bool.TryParse(value, out var parsed) && parsed;

    /// <summary>
    /// Adds fixed weights: 0.15 each for physical, an adapter match, a VEN_ or VID_ PNP ID and a
    /// qualifying hardware ID; 0.10 for a driver; 0.07 for a provider; 0.06 each for version, INF
    /// and signed; 0.05 for a description. With everything present the sum is 1.00, capped at 1. A
    /// device with a description, an adapter and a VEN_ PNP ID but no driver gets 0.15 + 0.05 +
    /// 0.15 + 0.15 + 0.15 = 0.65.
    /// </summary>
    private static double CalculateConfidence(
        NetworkDeviceIdentity device,
        Dictionary<string, string>? adapter,
        Dictionary<string, string>? driver,
        IReadOnlyList<string> hardwareIds,
        string? pnpDeviceId)
    {
        double confidence = 0;
        if (device.Physical)
        {
            confidence += 0.15;
        }

        if (!string.IsNullOrWhiteSpace(device.Description))
        {
            confidence += 0.05;
        }

        if (adapter is not null)
        {
            confidence += 0.15;
        }

        if (IsAcquisitionGradeHardwareId(pnpDeviceId))
        {
            confidence += 0.15;
        }

        if (hardwareIds.Any(IsAcquisitionGradeHardwareId))
        {
            confidence += 0.15;
        }

        if (driver is not null)
        {
            confidence += 0.10;
        }

        if (!string.IsNullOrWhiteSpace(Read(driver, "DriverProviderName")))
        {
            confidence += 0.07;
        }

        if (!string.IsNullOrWhiteSpace(Read(driver, "DriverVersion")))
        {
            confidence += 0.06;
        }

        if (!string.IsNullOrWhiteSpace(Read(driver, "InfName")))
        {
            confidence += 0.06;
        }

        if (ParseBoolean(Read(driver, "IsSigned")))
        {
            confidence += 0.06;
        }

        return Math.Min(1, confidence);
    }

    /// <summary>
    /// Returns the first vendor, in array order, whose name appears anywhere in the text, or
    /// 'Unknown'.
    /// </summary>
    private static string InferManufacturer(string text)
        => new[] { "Intel", "AMD", "Realtek", "Broadcom", "Qualcomm", "Killer", "Marvell", "MediaTek" }
            .FirstOrDefault(vendor => text.Contains(vendor, StringComparison.OrdinalIgnoreCase)) ?? "Unknown";

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is null or
    /// whitespace; callers pass 'Unknown' last to get a default.
    /// </summary>
    private static string FirstMeaningful(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// A null dictionary reads as null, so callers can pass an unmatched adapter or driver straight
    /// in.
    /// </summary>
    private static string? Read(Dictionary<string, string>? values, string key)
        => values is not null && values.TryGetValue(key, out var value) ? value : null;
}
