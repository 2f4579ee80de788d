using System.Security.Cryptography;
using System.Text;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Evbedex.HardwareTruth.Providers;

namespace SyriLio.Platform.Services.Licensing;

/// <summary>
/// Versioned hardware hash for licence binding: SHA-256 over stable machine identifiers read from
/// WMI (baseboard, BIOS, processor, system disk), with the components it was made from.
/// </summary>
public sealed class HardwareFingerprintProvider : ILicenseFingerprintProvider
{
    public const string Version = "SYRILIO-FP-V1";

    public ValueTask<LicenseFingerprint> GetFingerprintAsync(CancellationToken cancellationToken = default)
    {
        // Ordinal key order fixes the order of lines in the canonical string, so insertion order
        // never affects the hash.
        var components = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["Baseboard"] = Read("SELECT Manufacturer,Product,SerialNumber FROM Win32_BaseBoard", "Manufacturer", "Product", "SerialNumber"),
            ["Bios"] = Read("SELECT Manufacturer,SerialNumber FROM Win32_BIOS", "Manufacturer", "SerialNumber"),
            ["Processor"] = Read("SELECT ProcessorId,Name FROM Win32_Processor", "ProcessorId", "Name"),
            ["SystemDisk"] = Read("SELECT SerialNumber,Model FROM Win32_DiskDrive WHERE Index=0", "SerialNumber", "Model")
        };
        // Cancellation is checked only after all four WMI reads are done. The reads themselves are
        // not interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        // Layout: Version, then one "Key=Value" line per component in key order, e.g.
        // "Baseboard=M|P|S". Changing Version, a key, a query or a separator changes every hash.
        var canonical = Version + "\n" + string.Join("\n", components.Select(pair => pair.Key + "=" + pair.Value));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return ValueTask.FromResult(new LicenseFingerprint(Version, hash, components));
    }

    private static string Read(string query, params string[] properties)
    {
        // Only the first row counts. A query with no rows gives an empty component, which is still
        // hashed. Values are trimmed and upper-cased, so padding and case differences do not
        // change the hash.
        var row = WmiQuery.Execute(query).FirstOrDefault();
        return row is null
            ? string.Empty
            : string.Join("|", properties.Select(property => WmiQuery.Text(row, property).Trim().ToUpperInvariant()));
    }
}
