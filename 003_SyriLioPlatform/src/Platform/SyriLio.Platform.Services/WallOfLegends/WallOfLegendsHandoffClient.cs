using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyriLio.Platform.Services.WallOfLegends;

/// <summary>
/// Completion declaration supplied by the endpoint provisioning orchestration.
/// The endpoint provider is a computed projection of this authoritative state.
/// </summary>
public sealed record WallOfLegendsCompletionDeclaration(
    string FinalStepId,
    string MissionStatus,
    string OperationalState,
    bool Windows11ProvisioningVerified,
    bool PostProvisionNetworkResetVerified);

/// <summary>
/// Explicitly allow-listed machine metadata suitable for public Hall display.
/// Do not serialize an IHardwareInfo, WMI collection, username, path, network,
/// serial number, barcode, token, or raw exception object into this contract.
/// Callers must pass already-sanitized displayable values.
/// </summary>
public sealed record WallOfLegendsPublicProfile(
    string MachineName,
    string ScreenName,
    int? ApproximateSystemYear,
    string MachineType,
    bool IsCustomBuilt,
    string Manufacturer,
    string Model,
    string Processor,
    string Memory,
    string Graphics,
    string Storage,
    string Windows);

public sealed record WallOfLegendsHandoffRequest(
    string LicenseKey,
    string HardwareHash,
    int FingerprintVersion,
    string ClientVersion,
    WallOfLegendsCompletionDeclaration Completion,
    WallOfLegendsPublicProfile Profile);

public sealed record WallOfLegendsHandoffResult(
    bool Success,
    string Outcome,
    string Message,
    Uri? JoinUri = null,
    DateTimeOffset? ExpiresAt = null);
