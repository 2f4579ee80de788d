using System;
using System.Collections.Generic;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Models;

/// <summary>
/// Network driver identity snapshot.
/// Captures the device's PnP identity, hardware ids and the details of the driver
/// bound to it (if any).
/// </summary>
public sealed record NetworkDriverIdentity(
    string DeviceName,
    string? Manufacturer,
    NetworkAdapterKind AdapterKind,
    string? InterfaceId,
    string? MacAddress,
    string? PnpDeviceId,
    IReadOnlyList<string> HardwareIds,
    string? DriverProvider,
    string? DriverVersion,
    DateTime? DriverDateUtc,
    string? InfName,
    bool IsPhysical,
    bool IsEnabled,
    bool IsActive,
    bool IsSigned,
    double Confidence,
    string DiscoveryNote);
