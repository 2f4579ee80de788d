/*
 * Works out whether the machine is a laptop, desktop or tablet from Windows management data,
 * returning one of three lowercase constants or null. Detect reads enclosure chassis codes first
 * and falls back to the computer-system type only when no chassis code matches. Normalize and
 * DisplayName map stored or typed text onto the same constants and onto a label for display.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SyriLio.Platform.Evbedex.HardwareTruth.Providers;

namespace SyriLio.Platform.Services.WallOfLegends;

internal static class WallMachineTypeDetector
{
    public const string Laptop = "laptop";
    public const string Desktop = "desktop";
    public const string Tablet = "tablet";

    /// <summary>
    /// Codes are matched exactly as read, and a code found in none of the three sets is ignored.
    /// </summary>
    private static readonly HashSet<int> TabletChassisTypes = new() { 11, 30, 32 };
    private static readonly HashSet<int> LaptopChassisTypes = new() { 8, 9, 10, 14, 31 };
    private static readonly HashSet<int> DesktopChassisTypes = new()
    {
        3, 4, 5, 6, 7, 13, 15, 16, 17, 23, 24, 25, 34, 35, 36
    };

    public static string? Detect()
    {
        string? chassis = DetectFromChassis();
        return chassis ?? DetectFromComputerSystemType();
    }

    /// <summary>
    /// Trims and lowercases, so " LAPTOP " becomes "laptop"; unknown, blank or null input gives
    /// null.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Trim().ToLowerInvariant() switch
        {
            Laptop => Laptop,
            Desktop => Desktop,
            Tablet => Tablet,
            _ => null
        };
    }

    public static string DisplayName(string? value) => Normalize(value) switch
    {
        Laptop => "Laptop",
        Desktop => "Desktop",
        Tablet => "Tablet",
        _ => "Not selected"
    };

    /// <summary>
    /// Scans every code of every row. A tablet code returns at once; otherwise laptop beats
    /// desktop, so codes {3, 10} give laptop.
    /// </summary>
    private static string? DetectFromChassis()
    {
        bool sawLaptop = false;
        bool sawDesktop = false;

        foreach (var row in WmiQuery.Execute("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
        {
            foreach (int code in EnumerateCodes(WmiQuery.Read(row, "ChassisTypes")))
            {
                if (TabletChassisTypes.Contains(code)) return Tablet;
                if (LaptopChassisTypes.Contains(code)) sawLaptop = true;
                if (DesktopChassisTypes.Contains(code)) sawDesktop = true;
            }
        }

        if (sawLaptop) return Laptop;
        if (sawDesktop) return Desktop;
        return null;
    }

    private static string? DetectFromComputerSystemType()
    {
        // Only the first row counts, since the switch returns inside the loop even when it yields
        // null.
        foreach (var row in WmiQuery.Execute("SELECT PCSystemType,PCSystemTypeEx FROM Win32_ComputerSystem"))
        {
            int extended = WmiQuery.Int(row, "PCSystemTypeEx");
            int legacy = WmiQuery.Int(row, "PCSystemType");
            // A PCSystemTypeEx above zero takes precedence over PCSystemType.
            int value = extended > 0 ? extended : legacy;

            return value switch
            {
                2 => Laptop,
                1 or 3 => Desktop,
                _ => null
            };
        }

        return null;
    }

    private static IEnumerable<int> EnumerateCodes(object? raw)
    {
        if (raw is null)
            yield break;

        // Strings are excluded because they enumerate as chars, and each char would convert to its
        // character code.
        if (raw is IEnumerable enumerable and not string)
        {
            foreach (object item in enumerable)
            {
                if (TryConvert(item, out int value))
                    yield return value;
            }
            yield break;
        }

        if (TryConvert(raw, out int single))
            yield return single;
    }

    private static bool TryConvert(object? value, out int result)
    {
        try
        {
            // Null converts to 0, so it is reported as a failure; values that cannot be converted
            // or that overflow also give false.
            result = Convert.ToInt32(value);
            return value is not null;
        }
        catch
        {
            result = 0;
            return false;
        }
    }
}
