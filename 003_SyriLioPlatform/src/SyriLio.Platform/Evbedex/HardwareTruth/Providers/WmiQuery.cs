/*
 * Runs WMI queries and reads property values through reflection alone, so callers work with
 * untyped row objects. Execute is a lazy iterator: nothing runs until enumeration begins. Its
 * finally blocks release the query objects when enumeration ends or the enumerator is disposed
 * early. Read tries a string indexer first and then late-bound property access. The typed readers
 * convert the result with the invariant culture and return empty text or default values when
 * anything fails.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Providers;

/// <summary>
/// Dependency-free WMI adapter. On Windows it tries the platform WMI type first,
/// then falls back to WbemScripting COM. No NuGet dependency is required.
/// </summary>
internal static class WmiQuery
{
    /// <summary>
    /// On non-Windows the sequence is simply empty, with no exception.
    /// </summary>
    public static IEnumerable<object> Execute(string query, string scope = @"root\cimv2")
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        // Passing false makes GetType return null instead of throwing when the type cannot be
        // loaded, and a null result selects the COM path.
        var searcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management", false);
        if (searcherType is not null)
        {
            object? searcher = null;
            object? results = null;
            try
            {
                searcher = Activator.CreateInstance(searcherType, scope, query);
                var getMethod = searcherType.GetMethod("Get", Type.EmptyTypes);
                results = getMethod?.Invoke(searcher, null);
                if (results is System.Collections.IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        // Null rows are skipped, so callers never receive null items.
                        if (item is not null) yield return item;
                    }
                }
            }
            finally
            {
                (results as IDisposable)?.Dispose();
                (searcher as IDisposable)?.Dispose();
            }
            // Once the managed type loads, the COM path is never tried, even for zero rows.
            // Exceptions here are not caught and reach the caller.
            yield break;
        }

        // Legacy COM fallback. Kept isolated and optional.
        var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
        if (locatorType is null)
            yield break;

        object? locator = null;
        object? services = null;
        object? resultsCom = null;
        try
        {
            locator = Activator.CreateInstance(locatorType);
            // "." names the local computer for ConnectServer.
            services = locatorType.InvokeMember("ConnectServer", BindingFlags.InvokeMethod, null, locator, new object[] { ".", scope });
            if (services is null) yield break;
            resultsCom = services.GetType().InvokeMember("ExecQuery", BindingFlags.InvokeMethod, null, services, new object[] { query });
            if (resultsCom is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (item is not null) yield return item;
                }
            }
        }
        finally
        {
            // Objects are released in the reverse order of their creation.
            Release(resultsCom);
            Release(services);
            Release(locator);
        }
    }

    /// <summary>
    /// Managed rows expose a string indexer named Item, while COM rows fall through to late-bound
    /// property access. Any failure, including an unknown property name, yields null.
    /// </summary>
    public static object? Read(object item, string property)
    {
        try
        {
            var indexer = item.GetType().GetProperty("Item", new[] { typeof(string) });
            if (indexer is not null)
                return indexer.GetValue(item, new object[] { property });

            return item.GetType().InvokeMember(property, BindingFlags.GetProperty, null, item, null);
        }
        catch
        {
            return null;
        }
    }

    public static string Text(object item, string property)
        => Convert.ToString(Read(item, property), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// A missing or unconvertible value reads as 0, or as false for Bool.
    /// </summary>
    public static int Int(object item, string property) => ConvertTo<int>(Read(item, property));
    public static uint UInt(object item, string property) => ConvertTo<uint>(Read(item, property));
    public static ulong ULong(object item, string property) => ConvertTo<ulong>(Read(item, property));
    public static bool Bool(object item, string property) => ConvertTo<bool>(Read(item, property));

    private static T ConvertTo<T>(object? value)
    {
        // For example, the string "3200" becomes 3200u. An int of -1 converted to uint throws
        // OverflowException and yields 0.
        try { return value is null ? default! : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        catch { return default!; }
    }

    private static void Release(object? value)
    {
        // Values that are not COM objects are skipped. A failed release is swallowed so that the
        // remaining objects are still released.
        if (value is not null && Marshal.IsComObject(value))
        {
            try { Marshal.FinalReleaseComObject(value); } catch { }
        }
    }
}
