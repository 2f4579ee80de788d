/*
 * Reads the Win32 power status once and maps its raw bytes into a snapshot of AC line, battery
 * presence and charge. Off Windows, or when the call fails, it returns a snapshot with
 * ReadSucceeded false, an unknown AC line, every flag false and no percentage.
 */
using System.Runtime.InteropServices;

namespace SyriLio.Platform.Evbedex.Power;

/// <summary>AC and battery truth at one instant.</summary>
public sealed record WindowsPowerSnapshot(
    bool ReadSucceeded,
    AcLineState AcLine,
    bool IsPortable,
    bool AcConnected,
    bool BatteryPresent,
    int? BatteryPercent);

/// <summary>Reads the Windows power status (GetSystemPowerStatus).</summary>
public static class WindowsPowerState
{
    /// <summary>
    /// BatteryFlag values for "no system battery" and "unknown status"; either one means no battery
    /// is reported as present.
    /// </summary>
    private const byte NoSystemBattery = 128;
    private const byte UnknownStatus = 255;

    public static WindowsPowerSnapshot Read()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var status))
            return new WindowsPowerSnapshot(false, AcLineState.Unknown, false, false, false, null);

        // Only 0 and 1 map to offline and online; any other byte, including an unknown status,
        // becomes Unknown.
        var acLine = status.ACLineStatus switch
        {
            0 => AcLineState.Offline,
            1 => AcLineState.Online,
            _ => AcLineState.Unknown
        };
        // A machine counts as portable exactly when a battery is present; there is no separate
        // check.
        var batteryPresent = status.BatteryFlag is not NoSystemBattery and not UnknownStatus;
        return new WindowsPowerSnapshot(
            true,
            acLine,
            IsPortable: batteryPresent,
            AcConnected: acLine == AcLineState.Online,
            batteryPresent,
            batteryPresent && status.BatteryLifePercent <= 100 ? status.BatteryLifePercent : null);
    }

    /// <summary>
    /// Sequential layout matching the native structure: four bytes followed by two 32-bit
    /// lifetimes, filled in place by the out parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
