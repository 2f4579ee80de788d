/*
 * Declares immutable records that describe network adapters, USB devices, the TPM, Secure Boot
 * state and sensor readings; they only carry data, compare by value and do no validation.
 */
using System.Collections.Generic;

namespace SyriLio.Platform.Evbedex.HardwareTruth.Models;

public sealed record NetworkDeviceIdentity(
    string Name,
    string Description,
    string AdapterType,
    string MacAddress,
    string PnpDeviceId,
    bool Physical,
    bool Enabled,
    IReadOnlyList<string> IpAddresses);

public sealed record UsbDeviceIdentity(
    string Name,
    string Manufacturer,
    string PnpDeviceId,
    string Status);

public sealed record TpmIdentity(
    bool Present,
    bool Ready,
    bool Enabled,
    bool Activated,
    string ManufacturerVersion,
    string SpecificationVersion);

public sealed record SecureBootIdentity(
    bool Supported,
    bool Enabled,
    string Source);

/// <summary>
/// Value is nullable, so a sensor with no current reading can still be represented.
/// </summary>
public sealed record SensorIdentity(
    string Hardware,
    string Name,
    string SensorType,
    double? Value,
    string Identifier);
