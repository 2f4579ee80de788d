// Stand-in for LibreHardwareMonitorLib (not served by the package registry here). It keeps the
// members SyriLio calls, with the library's names, but it is a plain stand-in for a sensor driver:
// it loads no kernel driver, opens nothing and reports no hardware and no sensors.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage
}

public enum SensorType
{
    Clock,
    Temperature,
    Load,
    Data,
    Throughput
}

public sealed class Identifier;

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    Identifier Identifier { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }

    /// <summary>Always empty here: the stand-in has no driver to enumerate hardware with.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
    }

    public void Close()
    {
    }
}
