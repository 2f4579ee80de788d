/*
 * Pairs one provider observation with whichever hardware, firmware, operating system and security
 * sections that provider filled in, and leaves every other section null.
 */
using System.Collections.Generic;
using SyriLio.Platform.Evbedex.HardwareTruth.Models;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Discovery;

/// <summary>
/// Only Observation is required; a fragment can set any subset of the rest by name, and a null list
/// stays a different value from an empty one.
/// </summary>
public sealed record HardwareDiscoveryFragment(
    ProviderObservation Observation,
    ComputerIdentity? Computer = null,
    FirmwareIdentity? Firmware = null,
    OperatingSystemIdentity? OperatingSystem = null,
    IReadOnlyList<ProcessorIdentity>? Processors = null,
    IReadOnlyList<MemoryModuleIdentity>? Memory = null,
    IReadOnlyList<StorageDeviceIdentity>? Storage = null,
    IReadOnlyList<GraphicsDeviceIdentity>? Graphics = null,
    IReadOnlyList<NetworkDeviceIdentity>? Network = null,
    IReadOnlyList<UsbDeviceIdentity>? Usb = null,
    TpmIdentity? Tpm = null,
    SecureBootIdentity? SecureBoot = null,
    IReadOnlyList<SensorIdentity>? Sensors = null);
