/*
 * Reports whether the recovery driver vault under RuntimePaths.DriverVault exists and holds at
 * least one file, searching all subfolders. Every outcome, including a missing folder or an
 * enumeration error, comes back as a DriverVaultReadiness value with a summary and detail rather
 * than as an exception.
 */
using System.IO;
using System.Linq;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Contracts.Provisioning;

/// <summary>
/// Read-only, local-only proof that Rescue recovery drivers are present.
/// Absence is a valid recovery blocker, not an application fault.
/// </summary>
public sealed record DriverVaultReadiness(
    bool IsReady,
    string Summary,
    string? Detail = null);

public sealed class RuntimeDriverVaultReadinessProvider : IDriverVaultReadinessProvider
{
    public DriverVaultReadiness GetReadiness()
    {
        var vault = RuntimePaths.DriverVault;
        if (!Directory.Exists(vault))
        {
            return new DriverVaultReadiness(
                IsReady: false,
                Summary: "Driver recovery is not prepared.",
                Detail: $"Driver Vault folder was not found: {vault}");
        }

        int count;
        try
        {
            // Files are enumerated lazily, so access errors raised anywhere in the recursive walk
            // surface during Count and are caught below.
            count = Directory.EnumerateFiles(
                        vault,
                        "*",
                        SearchOption.AllDirectories)
                    .Count();
        }
        catch (Exception exception)
        {
            return new DriverVaultReadiness(
                IsReady: false,
                Summary: "Driver recovery could not be confirmed.",
                Detail: exception.Message);
        }

        // The count is formatted with the current culture's group separator. For example, 1234
        // files show as "1,234 file(s)" under en-US.
        return count > 0
            ? new DriverVaultReadiness(
                true,
                "Recovery drivers are secured.",
                $"ADE Driver Vault contains {count:N0} file(s).")
            : new DriverVaultReadiness(
                false,
                "Driver recovery is not prepared.",
                "The Driver Vault exists but contains no recovery files.");
    }
}
