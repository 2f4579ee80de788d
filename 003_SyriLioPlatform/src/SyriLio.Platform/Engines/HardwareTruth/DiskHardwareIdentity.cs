/*
 * Immutable value record that carries one disk's descriptive identity strings and compares by
 * value.
 */
namespace SyriLio.Platform.Engines.HardwareTruth;

public sealed record DiskHardwareIdentity(
    string DisplayName,
    string RawModel,
    string Manufacturer,
    string InterfaceType,
    string MediaType,
    string PnpDeviceId);
