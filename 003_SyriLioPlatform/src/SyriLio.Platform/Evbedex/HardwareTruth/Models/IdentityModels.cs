/*
 * Immutable records holding computer, firmware and operating system identity as plain strings. The
 * WMI provider fills them from query rows, or with fallback text when a query returns nothing.
 */
namespace SyriLio.Platform.Evbedex.HardwareTruth.Models;

public sealed record ComputerIdentity(
    string Manufacturer,
    string Model,
    string Name,
    string SystemType);

public sealed record FirmwareIdentity(
    string Manufacturer,
    string Version,
    string ReleaseDate,
    string SerialNumber,
    string BaseboardProduct);

public sealed record OperatingSystemIdentity(
    string Caption,
    string Version,
    string BuildNumber,
    string Architecture,
    string InstallDate);
