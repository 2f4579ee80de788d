/*
 * Maps each drive-letter root to a readable hardware identity for the physical disk behind it,
 * using WMI. Refresh runs discovery, which joins three queries (logical disk to partition,
 * physical disk to partition, and physical disk details) into a dictionary keyed by root. That
 * dictionary is cached for GetDriveHardwareIdentity lookups. Queries go through System.Management
 * by reflection when that type can be loaded, and otherwise through the WbemScripting COM locator,
 * with properties read late-bound on either path. Model and manufacturer text is cleaned and
 * matched against a table of friendly names. Discovery swallows exceptions, so a broken query can
 * leave the cache empty instead of throwing.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SyriLio.Platform.Engines.HardwareTruth;

public sealed class HardwareTruthEngine
{
    /// <summary>
    /// Checked in order with a case-insensitive substring match, and the first hit wins. Longer
    /// patterns must therefore come before shorter ones they contain: a model "Samsung SSD 970 EVO
    /// Plus 1TB" hits "SAMSUNG SSD 970 EVO PLUS" before "SAMSUNG SSD 970 EVO".
    /// </summary>
    private static readonly (string Pattern, string FriendlyName)[] FriendlyDriveModels =
    {
        ("MTFDKBA", "Micron NVMe SSD"),
        ("MTFDHBA", "Micron NVMe SSD"),
        ("MTFDKCB", "Micron NVMe SSD"),

        ("SAMSUNG SSD 990 PRO", "Samsung 990 PRO"),
        ("SAMSUNG SSD 990 EVO", "Samsung 990 EVO"),
        ("SAMSUNG SSD 980 PRO", "Samsung 980 PRO"),
        ("SAMSUNG SSD 980", "Samsung 980"),
        ("SAMSUNG SSD 970 EVO PLUS", "Samsung 970 EVO Plus"),
        ("SAMSUNG SSD 970 EVO", "Samsung 970 EVO"),
        ("SAMSUNG SSD 970 PRO", "Samsung 970 PRO"),
        ("SAMSUNG SSD 870 EVO", "Samsung 870 EVO"),
        ("SAMSUNG SSD 860 EVO", "Samsung 860 EVO"),
        ("MZVKW", "Samsung NVMe SSD"),
        ("MZVL", "Samsung NVMe SSD"),
        ("MZVLB", "Samsung NVMe SSD"),
        ("MZVLV", "Samsung NVMe SSD"),
        ("MZVWN", "Samsung NVMe SSD"),

        ("WDS", "Western Digital SSD"),
        ("WDC", "Western Digital Drive"),
        ("WD_BLACK", "WD_BLACK Drive"),
        ("WD BLUE", "WD Blue Drive"),

        ("SANDISK CRUZER GLIDE", "SanDisk Cruzer Glide"),
        ("SANDISK CRUZER", "SanDisk Cruzer"),
        ("SANDISK ULTRA", "SanDisk Ultra"),
        ("SANDISK EXTREME", "SanDisk Extreme"),
        ("KINGSTON DATATRAVELER", "Kingston DataTraveler"),
        ("KINGSTON", "Kingston Drive"),
        ("CRUCIAL", "Crucial SSD"),
        ("SEAGATE", "Seagate Drive"),
        ("STORAGE EXPANSION", "Seagate Expansion Drive"),
        ("TOSHIBA", "Toshiba Drive"),
        ("KIOXIA", "Kioxia Drive"),
        ("LEXAR", "Lexar Drive"),
        ("PNY", "PNY Drive"),
        ("CORSAIR", "Corsair Drive"),
        ("TRANSCEND", "Transcend Drive"),
        ("VERBATIM", "Verbatim Drive")
    };

    /// <summary>
    /// Cache keyed by normalized roots such as "C:\" and compared case-insensitively; only Refresh
    /// writes to it.
    /// </summary>
    private readonly Dictionary<string, DiskHardwareIdentity> _driveHardwareByRoot =
        new(StringComparer.OrdinalIgnoreCase);

    public void Refresh()
    {
        Dictionary<string, DiskHardwareIdentity> identities = DiscoverDriveHardwareIdentities();
        // Discovery finishes before the clear, but because it returns an empty map on failure, a
        // failed refresh still empties the cache.
        _driveHardwareByRoot.Clear();
        foreach (KeyValuePair<string, DiskHardwareIdentity> kv in identities)
        {
            _driveHardwareByRoot[kv.Key] = kv.Value;
        }
    }

    public DiskHardwareIdentity? GetDriveHardwareIdentity(string root)
    {
        // The argument is normalized the same way as the keys, so "c:", "C:" and "C:\" all find
        // the "C:\" entry. Nothing is found before the first Refresh.
        string normalizedRoot = NormalizeDriveRoot(root);
        return _driveHardwareByRoot.TryGetValue(normalizedRoot, out DiskHardwareIdentity? identity)
            ? identity
            : null;
    }

    private static Dictionary<string, DiskHardwareIdentity> DiscoverDriveHardwareIdentities()
    {
        Dictionary<string, DiskHardwareIdentity> identities =
            new(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Step one maps each partition DeviceID to a drive root, using the object references
            // in the Win32_LogicalDiskToPartition association.
            Dictionary<string, string> partitionToDrive =
                new(StringComparer.OrdinalIgnoreCase);

            foreach (object item in ExecuteWmiQuery(
                         "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition"))
            {
                string? partitionId = ExtractWmiDeviceId(
                    ReadWmiString(item, "Antecedent"),
                    "Win32_DiskPartition");

                string? driveId = ExtractWmiDeviceId(
                    ReadWmiString(item, "Dependent"),
                    "Win32_LogicalDisk");

                if (!string.IsNullOrWhiteSpace(partitionId) &&
                    !string.IsNullOrWhiteSpace(driveId))
                {
                    partitionToDrive[partitionId] = NormalizeDriveRoot(driveId);
                }
            }

            // Step two maps each partition DeviceID to a physical disk DeviceID. Together with
            // step one, this links a root to its disk through the shared partition id.
            Dictionary<string, string> partitionToPhysicalDisk =
                new(StringComparer.OrdinalIgnoreCase);

            foreach (object item in ExecuteWmiQuery(
                         "SELECT Antecedent, Dependent FROM Win32_DiskDriveToDiskPartition"))
            {
                string? physicalDiskId = ExtractWmiDeviceId(
                    ReadWmiString(item, "Antecedent"),
                    "Win32_DiskDrive");

                string? partitionId = ExtractWmiDeviceId(
                    ReadWmiString(item, "Dependent"),
                    "Win32_DiskPartition");

                if (!string.IsNullOrWhiteSpace(physicalDiskId) &&
                    !string.IsNullOrWhiteSpace(partitionId))
                {
                    partitionToPhysicalDisk[partitionId] = physicalDiskId;
                }
            }

            Dictionary<string, DiskHardwareIdentity> diskNamesByDeviceId =
                new(StringComparer.OrdinalIgnoreCase);

            // Step three collects details for each physical disk, keyed by the same DeviceID that
            // step two pulled out of the association reference.
            foreach (object item in ExecuteWmiQuery(
                         "SELECT DeviceID, Model, Manufacturer, InterfaceType, MediaType, PNPDeviceID FROM Win32_DiskDrive"))
            {
                string? deviceId = ReadWmiString(item, "DeviceID");
                string? model = CleanHardwareText(ReadWmiString(item, "Model"));
                string? manufacturer = CleanManufacturer(ReadWmiString(item, "Manufacturer"));
                string? interfaceType = CleanHardwareText(ReadWmiString(item, "InterfaceType"));
                string? mediaType = CleanHardwareText(ReadWmiString(item, "MediaType"));
                string? pnpDeviceId = CleanHardwareText(ReadWmiString(item, "PNPDeviceID"));

                if (string.IsNullOrWhiteSpace(deviceId))
                {
                    continue;
                }

                string displayName = FormatDriveDisplayName(model, manufacturer);
                // A disk with no usable model or manufacturer gets an empty display name and is
                // skipped, so its roots resolve to null.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    continue;
                }

                // A PnP id starting with USBSTOR marks USB mass storage and overrides whatever
                // interface type WMI reported.
                if (!string.IsNullOrWhiteSpace(pnpDeviceId) &&
                    pnpDeviceId.StartsWith("USBSTOR", StringComparison.OrdinalIgnoreCase))
                {
                    interfaceType = "USB";
                }

                diskNamesByDeviceId[deviceId] = new DiskHardwareIdentity(
                    DisplayName: displayName,
                    RawModel: model,
                    Manufacturer: manufacturer,
                    InterfaceType: interfaceType,
                    MediaType: mediaType,
                    PnpDeviceId: pnpDeviceId);
            }

            // A root is kept only when its partition has a disk and that disk has an identity.
            // Several roots on one disk share the same identity record.
            foreach (KeyValuePair<string, string> mapping in partitionToDrive)
            {
                if (!partitionToPhysicalDisk.TryGetValue(mapping.Key, out string? physicalDiskId))
                {
                    continue;
                }

                if (!diskNamesByDeviceId.TryGetValue(
                        physicalDiskId,
                        out DiskHardwareIdentity? displayName))
                {
                    continue;
                }

                identities[mapping.Value] = displayName;
            }
        }
        catch
        {
        }

        // Also reached after an exception. Because this dictionary is filled only in the final
        // join, a failure during any query returns it empty.
        return identities;
    }

    private static IEnumerable<object> ExecuteWmiQuery(string query)
    {
        // With throwOnError false, Type.GetType returns null when System.Management cannot be
        // resolved, which selects the COM path. Once System.Management is chosen there is no COM
        // fallback, even if the query yields nothing.
        Type? searcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management", false);

        if (searcherType is not null)
        {
            foreach (object item in ExecuteSystemManagementQuery(searcherType, query))
            {
                yield return item;
            }

            yield break;
        }

        foreach (object item in ExecuteWbemComQuery(query))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Late-bound equivalent of new ManagementObjectSearcher(query).Get(). As an iterator, nothing
    /// runs until enumeration starts, and the finally disposes the collection and the searcher when
    /// enumeration ends or is abandoned.
    /// </summary>
    private static IEnumerable<object> ExecuteSystemManagementQuery(Type searcherType, string query)
    {
        object? searcher = null;
        object? results = null;

        try
        {
            searcher = Activator.CreateInstance(searcherType, query);
            results = searcherType.GetMethod("Get", Type.EmptyTypes)?.Invoke(searcher, null);

            if (results is not IEnumerable enumerable)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                if (item is not null)
                {
                    yield return item;
                }
            }
        }
        finally
        {
            (results as IDisposable)?.Dispose();
            (searcher as IDisposable)?.Dispose();
        }
    }

    private static IEnumerable<object> ExecuteWbemComQuery(string query)
    {
        // The COM locator exists only on Windows; on other systems the query yields nothing.
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        Type? locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
        if (locatorType is null)
        {
            yield break;
        }

        object? locator = null;
        object? services = null;
        object? results = null;

        try
        {
            locator = Activator.CreateInstance(locatorType);

            // Connects through IDispatch to root\cimv2 on the local machine ("."); the returned
            // services object then runs the WQL query.
            services = locatorType.InvokeMember(
                "ConnectServer",
                BindingFlags.InvokeMethod,
                null,
                locator,
                new object[] { ".", "root\\cimv2" });

            if (services is null)
            {
                yield break;
            }

            results = services.GetType().InvokeMember(
                "ExecQuery",
                BindingFlags.InvokeMethod,
                null,
                services,
                new object[] { query });

            if (results is not IEnumerable enumerable)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                if (item is not null)
                {
                    yield return item;
                }
            }
        }
        finally
        {
            // Released in reverse order of creation once enumeration finishes or the iterator is
            // disposed.
            ReleaseComObject(results);
            ReleaseComObject(services);
            ReleaseComObject(locator);
        }
    }

    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            // Drops all runtime wrapper references at once; errors are ignored so cleanup cannot
            // replace the query outcome.
            Marshal.FinalReleaseComObject(value);
        }
        catch
        {
        }
    }

    private static string? ReadWmiString(object item, string propertyName)
    {
        try
        {
            // ManagementBaseObject exposes properties through its string indexer, reached here as
            // the "Item" property. When that gives null for a COM object, the property is fetched
            // by name through IDispatch instead.
            object? value = item.GetType()
                .GetProperty("Item")?
                .GetValue(item, new object[] { propertyName });

            if (value is null && Marshal.IsComObject(item))
            {
                value = item.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.GetProperty,
                    null,
                    item,
                    null);
            }

            return value?.ToString();
        }
        catch
        {
            // Any failure reads as null, which callers treat as a missing value.
            return null;
        }
    }

    private static string? ExtractWmiDeviceId(string? reference, string className)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Example: a reference ending Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE0" yields the
        // text between the marker and the last quote. Collapsing doubled backslashes turns that
        // into \\.\PHYSICALDRIVE0, which matches the DeviceID read in step three.
        string marker = className + ".DeviceID=\"";
        int start = reference.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        // The last quote in the string is taken as the closing one. If there is none after the
        // marker, the marker's own quote is found, which lies before start, so null is returned.
        int end = reference.LastIndexOf('"');
        if (end <= start)
        {
            return null;
        }

        return reference[start..end]
            .Replace("\\\\", "\\", StringComparison.Ordinal)
            .Replace("\\\"", "\"", StringComparison.Ordinal);
    }

    private static string NormalizeDriveRoot(string root)
    {
        // "C:" and "C:\" both become "C:\". Input that does not end in a colon after trimming is
        // returned unchanged, untrimmed.
        string normalized = root.Trim().TrimEnd('\\');
        return normalized.EndsWith(':') ? normalized + "\\" : root;
    }

    public static string FormatDriveDisplayName(string? model, string? manufacturer)
    {
        // Example: model "ABC 123 USB Device" with manufacturer "XYZ" becomes "ABC 123", matches
        // no pattern and returns "XYZ ABC 123". With manufacturer "(Standard disk drives)" the
        // manufacturer is dropped and "ABC 123" is returned.
        string? cleanModel = NormalizeHardwareModel(model);
        string? cleanManufacturer = CleanManufacturer(manufacturer);

        if (string.IsNullOrWhiteSpace(cleanModel))
        {
            // With no model, falls back to the manufacturer alone, or to an empty string when the
            // manufacturer was discarded too.
            return cleanManufacturer ?? string.Empty;
        }

        foreach ((string pattern, string friendlyName)
                 in FriendlyDriveModels)
        {
            if (cleanModel.Contains(
                    pattern,
                    StringComparison.OrdinalIgnoreCase))
            {
                return friendlyName;
            }
        }

        // The manufacturer is not prefixed when the model text already contains it.
        if (string.IsNullOrWhiteSpace(cleanManufacturer) ||
            cleanModel.Contains(
                cleanManufacturer,
                StringComparison.OrdinalIgnoreCase))
        {
            return cleanModel;
        }

        return cleanManufacturer + " " + cleanModel;
    }

    private static string? NormalizeHardwareModel(string? value)
    {
        string? model = CleanHardwareText(value);
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        // Only the first matching suffix is removed. " SCSI Disk Device" is tested before " Disk
        // Device", so "Foo SCSI Disk Device" becomes "Foo" rather than "Foo SCSI".
        foreach (string suffix in new[]
                 {
                     " SCSI Disk Device",
                     " USB Device",
                     " ATA Device",
                     " SCSI Device",
                     " Disk Device"
                 })
        {
            if (model.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                model = model[..^suffix.Length].Trim();
                break;
            }
        }

        return model.Length == 0 ? null : model;
    }

    private static string? CleanManufacturer(string? value)
    {
        string? manufacturer = CleanHardwareText(value);

        // Placeholder vendors are dropped: anything containing "standard disk", or exactly
        // "Generic".
        if (string.IsNullOrWhiteSpace(manufacturer) ||
            manufacturer.Contains(
                "standard disk",
                StringComparison.OrdinalIgnoreCase) ||
            manufacturer.Equals(
                "Generic",
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Surrounding parentheses and spaces are trimmed from what remains.
        return manufacturer.Trim('(', ')', ' ');
    }

    private static string? CleanHardwareText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Splitting with a null separator array splits on whitespace, so runs of spaces, tabs or
        // newlines collapse to one space and the ends are trimmed: "  Foo   Bar " gives "Foo Bar".
        string cleaned = string.Join(
            " ",
            value.Split(
                default(char[]),
                StringSplitOptions.TrimEntries |
                StringSplitOptions.RemoveEmptyEntries));

        return cleaned.Length == 0 ? null : cleaned;
    }
}
