/*
 * Turns a hardware snapshot and a driver-discovery snapshot into a list of driver dependencies
 * plus a list of warnings. Build runs five steps in a fixed order: platform, network, storage,
 * USB, then graphics. Each step appends to one shared dependency list, and only the platform and
 * network steps append to the shared warnings list. Every entry goes through Create, which fills
 * defaults, replaces blank text with "Unknown" and clamps each confidence to 0..1. No step sets
 * acquisition eligibility to true. Search eligibility depends on a vendor-marked hardware ID or,
 * for the platform step, on recognising the processor vendor.
 */
using SyriLio.Platform.Evbedex.AssuredDriver.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;
using SyriLio.Platform.Evbedex.HardwareTruth.CanonicalModel;

namespace SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Planning;

/// <summary>
/// Has no fields. Each Build call creates its own lists, so separate calls share no state.
/// </summary>
internal static class DriverDependencyPlanner
{
    /// <summary>
    /// The returned lists are the same List instances that the steps filled, exposed as read-only.
    /// An empty hardware snapshot still yields the platform fallback entry and its warning.
    /// </summary>
    public static (
        IReadOnlyList<DriverDependency> Dependencies,
        IReadOnlyList<string> Warnings)
        Build(
            HardwareTruthSnapshot hardware,
            AssuredDriverDiscoverySnapshot driverTruth)
    {
        List<DriverDependency> dependencies = [];
        List<string> warnings = [];

        // The call order sets the output order: platform entries come first and graphics entries
        // come last.
        AddPlatformDependencies(
            hardware,
            dependencies,
            warnings);

        AddNetworkDependencies(
            driverTruth,
            dependencies,
            warnings);

        AddStorageDependencies(
            hardware,
            dependencies);

        AddUsbDependency(
            hardware,
            dependencies);

        AddGraphicsDependencies(
            hardware,
            dependencies);

        return (
            dependencies,
            warnings);
    }

    private static void AddPlatformDependencies(
        HardwareTruthSnapshot hardware,
        List<DriverDependency> dependencies,
        List<string> warnings)
    {
        // Only the first processor is inspected. With none, the manufacturer is empty and the name
        // falls back to a label that contains neither vendor token, so the code reaches the
        // unrecognised-vendor branch below.
        var processor =
            hardware.Processors
                .FirstOrDefault();

        var processorManufacturer =
            processor?.Manufacturer ?? string.Empty;

        var processorName =
            processor?.Name ?? "Unknown processor";

        // A null manufacturer or model concatenates as empty, and Trim removes the stray space:
        // manufacturer "X" with a null model gives "X". If both are null the result is "", which
        // Create turns into "Unknown".
        var platform =
            (
                hardware.Computer.Manufacturer + " " +
                hardware.Computer.Model
            ).Trim();

        // All vendor tests are case-insensitive substring checks through Contains, so a token
        // anywhere in either string counts.
        bool intel =
            Contains(
                processorManufacturer,
                "Intel") ||
            Contains(
                processorName,
                "Intel");

        // The second vendor is also recognised by a third token found only in the processor name.
        bool amd =
            Contains(
                processorManufacturer,
                "AMD") ||
            Contains(
                processorName,
                "AMD") ||
            Contains(
                processorName,
                "Ryzen");

        if (intel || amd)
        {
            // When both vendor tests match, the first vendor wins because it is checked first.
            var vendor =
                intel ? "Intel" : "AMD";

            // A recognised vendor gives a search-eligible chipset entry with Inferred evidence,
            // 0.98 dependency confidence and 0.88 identity confidence.
            dependencies.Add(
                Create(
                    DriverDependencyKind.Chipset,
                    DriverDependencyPriority.Recommended,
                    $"{vendor} platform chipset",
                    vendor,
                    platform,
                    reason:
                        "The chipset package establishes platform device support " +
                        "that network, storage, USB, and power-management devices " +
                        "may depend on after the Windows 11 transition.",
                    evidenceState:
                        DependencyEvidenceState.Inferred,
                    dependencyConfidence:
                        0.98,
                    identityConfidence:
                        0.88,
                    searchEligible:
                        true,
                    evidence: new[]
                    {
                        processorName,
                        platform
                    }));

            // The second entry's kind, display name and reason all switch on the same vendor flag,
            // with lower confidences (0.9 and 0.78) than the chipset entry.
            dependencies.Add(
                Create(
                    intel
                        ? DriverDependencyKind.ManagementEngine
                        : DriverDependencyKind.PlatformSecurityProcessor,
                    DriverDependencyPriority.Recommended,
                    intel
                        ? "Intel Management Engine components"
                        : "AMD Platform Security Processor components",
                    vendor,
                    platform,
                    reason:
                        intel
                            ? "Intel platform management components commonly support " +
                              "firmware communication, power management, and platform services."
                            : "AMD PSP components support platform security and " +
                              "firmware communication used by the operating system.",
                    evidenceState:
                        DependencyEvidenceState.Inferred,
                    dependencyConfidence:
                        0.9,
                    identityConfidence:
                        0.78,
                    searchEligible:
                        true,
                    evidence: new[]
                    {
                        processorName
                    }));

            // Returning here keeps a recognised vendor from also receiving the fallback entry and
            // the warning.
            return;
        }

        // Fallback: the computer manufacturer stands in as the vendor, the evidence is
        // Insufficient, identity confidence is only 0.35, and the entry cannot be searched.
        dependencies.Add(
            Create(
                DriverDependencyKind.Chipset,
                DriverDependencyPriority.Recommended,
                "Platform chipset",
                hardware.Computer.Manufacturer,
                platform,
                reason:
                    "A platform chipset package may be required before dependent " +
                    "network, storage, USB, and power-management devices can operate correctly.",
                evidenceState:
                    DependencyEvidenceState.Insufficient,
                dependencyConfidence:
                    0.8,
                identityConfidence:
                    0.35,
                searchEligible:
                    false,
                evidence: new[]
                {
                    processorName,
                    platform
                }));

        // This warning always accompanies the non-searchable fallback entry.
        warnings.Add(
            "DDI could not determine the chipset vendor with enough confidence " +
            "to authorize an ADE search.");
    }

    private static void AddNetworkDependencies(
    AssuredDriverDiscoverySnapshot driverTruth,
    List<DriverDependency> dependencies,
    List<string> warnings)
    {
        // Adapters with a blank interface ID are dropped completely. They get no entry and no
        // warning, and they do not count in the Ethernet and Wi-Fi presence checks at the end.
        NetworkDriverIdentity[] candidates =
            driverTruth.Adapters
                .Where(a => !string.IsNullOrWhiteSpace(a.InterfaceId))
                .ToArray();

        foreach (var adapter in candidates)
        {
            // Any adapter kind other than Ethernet is recorded as Wi-Fi.
            var kind =
                adapter.AdapterKind ==
                NetworkAdapterKind.Ethernet
                    ? DriverDependencyKind.Ethernet
                    : DriverDependencyKind.WiFi;

            bool hasHardwareIdentity =
                adapter.HardwareIds.Any(
                    IsAcquisitionGradeHardwareId);

            // The probe performs live network I/O for each adapter: a ping of up to 800 ms, a DNS
            // lookup, and a TCP connect of up to 2 s. This loop can therefore block for several
            // seconds per adapter.
            var operational =
                NetworkOperationalProbe.Probe(adapter);

            double operationalConfidence =
                CalculateOperationalConfidence(
                    operational);

            // With a hardware ID the adapter's own confidence is raised to at least 0.92 (0.6
            // becomes 0.92, 0.95 stays 0.95). Without one it is capped at 0.70 (0.95 becomes 0.70,
            // 0.5 stays 0.5).
            double identityConfidence =
                hasHardwareIdentity
                    ? Math.Max(
                        0.92,
                        adapter.Confidence)
                    : Math.Min(
                        0.70,
                        adapter.Confidence);

            // With a hardware ID, identity confidence is already at least 0.92, so this test
            // follows hasHardwareIdentity. Without one, the 0.70 cap never reaches 0.85.
            bool searchEligible =
                hasHardwareIdentity &&
                identityConfidence >= 0.85;

            // Evidence counts as Verified when there is either a hardware ID or a matched live
            // interface, so an adapter with no hardware ID can still be Verified.
            var evidenceState =
                hasHardwareIdentity ||
                operational.InterfaceMatched
                    ? DependencyEvidenceState.Verified
                    : DependencyEvidenceState.Inferred;

            // These arguments are positional and must follow Create's parameter order: dependency
            // confidence 1.0, package-match confidence 0.0, acquisition not allowed, and the probe
            // result attached. Every network adapter is Critical.
            dependencies.Add(
                Create(
                    kind,
                    DriverDependencyPriority.Critical,
                    adapter.DeviceName,
                    adapter.Manufacturer,
                    adapter.PnpDeviceId,
                    adapter.HardwareIds,
                    adapter.DriverProvider,
                    adapter.DriverVersion,
                    adapter.InfName,
                    adapter.IsSigned,
                    kind == DriverDependencyKind.Ethernet
                        ? "A validated Ethernet package provides the primary wired recovery path after provisioning."
                        : "A validated Wi-Fi package preserves wireless connectivity after provisioning when wired networking is unavailable.",
                    evidenceState,
                    1.0,
                    identityConfidence,
                    operationalConfidence,
                    0.0,
                    searchEligible,
                    false,
                    operational,
                    BuildNetworkEvidence(adapter, operational)));

            // This warning is added only for adapters whose search was blocked by a missing
            // hardware ID.
            if (!hasHardwareIdentity)
            {
                warnings.Add(
                    $"{adapter.DeviceName} is operationally identified, but ADE search remains blocked " +
                    "until a PCI/USB hardware ID is correlated.");
            }
        }

        // Each presence check looks at the filtered candidates and runs on its own, so a machine
        // with only wired adapters still gets the Wi-Fi warning.
        if (!candidates.Any(a => a.AdapterKind == NetworkAdapterKind.Ethernet))
        {
            warnings.Add(
                "No current physical Ethernet recovery target was identified. DDI will not invent one.");
        }

        if (!candidates.Any(a => a.AdapterKind == NetworkAdapterKind.WiFi))
        {
            warnings.Add(
                "No current physical Wi-Fi recovery target was identified. DDI will not invent one.");
        }
    }
    private static void AddStorageDependencies(
        HardwareTruthSnapshot hardware,
        List<DriverDependency> dependencies)
    {
        // Adds one entry per storage device, with no warnings.
        foreach (var device in hardware.Storage)
        {
            // Prefers the PnP device ID and falls back to the plain device ID when it is blank.
            var hardwareId =
                string.IsNullOrWhiteSpace(device.PnpDeviceId)
                    ? device.DeviceId
                    : device.PnpDeviceId;

            // A RAID token in the interface type, or a VMD or RAID token in the model, makes the
            // entry Critical with 0.95 dependency confidence. Otherwise it is Recommended with
            // 0.80.
            bool raid =
                Contains(
                    device.InterfaceType,
                    "RAID") ||
                Contains(
                    device.Model,
                    "VMD") ||
                Contains(
                    device.Model,
                    "RAID");

            bool identityAvailable =
                IsAcquisitionGradeHardwareId(
                    hardwareId);

            // Evidence state depends only on whether the ID is non-blank, not on whether it is
            // vendor-marked. An ID without VEN_ or VID_ is therefore Verified but not
            // search-eligible.
            dependencies.Add(
                Create(
                    DriverDependencyKind.Storage,
                    raid
                        ? DriverDependencyPriority.Critical
                        : DriverDependencyPriority.Recommended,
                    device.Model,
                    device.Manufacturer,
                    hardwareId,
                    reason:
                        raid
                            ? "The detected storage controller may require a vendor package " +
                              "for Windows Setup and the provisioned operating system to " +
                              "retain access to the system disk."
                            : "A vendor storage package may improve controller compatibility " +
                              "and performance, but current evidence does not prove it is " +
                              "required for boot access.",
                    evidenceState:
                        string.IsNullOrWhiteSpace(hardwareId)
                            ? DependencyEvidenceState.Inferred
                            : DependencyEvidenceState.Verified,
                    dependencyConfidence:
                        raid ? 0.95 : 0.80,
                    identityConfidence:
                        identityAvailable ? 0.90 : 0.65,
                    searchEligible:
                        identityAvailable,
                    evidence: new[]
                    {
                        device.InterfaceType,
                        device.MediaType,
                        hardwareId
                    }));
        }
    }

    private static void AddUsbDependency(
        HardwareTruthSnapshot hardware,
        List<DriverDependency> dependencies)
    {
        // No USB devices means no entry. Otherwise one aggregate entry is added however many
        // devices exist.
        if (hardware.UsbDevices.Count == 0)
        {
            return;
        }

        // The USB entry uses the baseboard product as its device identity and is never
        // search-eligible.
        dependencies.Add(
            Create(
                DriverDependencyKind.Usb,
                DriverDependencyPriority.Recommended,
                "Platform USB controller support",
                hardware.Computer.Manufacturer,
                hardware.Firmware.BaseboardProduct,
                reason:
                    "USB controller support protects access to keyboards, mice, " +
                    "external backup media, and recovery devices during finalization.",
                evidenceState:
                    DependencyEvidenceState.Inferred,
                dependencyConfidence:
                    0.88,
                identityConfidence:
                    0.72,
                searchEligible:
                    false,
                evidence: new[]
                {
                    $"Observed USB devices: {hardware.UsbDevices.Count}",
                    hardware.Firmware.BaseboardProduct
                }));
    }

    private static void AddGraphicsDependencies(
        HardwareTruthSnapshot hardware,
        List<DriverDependency> dependencies)
    {
        // Adds one Optional entry per graphics adapter. Only the installed version is passed, so
        // the other installed-driver fields fall back to "Unknown".
        foreach (var gpu in hardware.Graphics)
        {
            bool identityAvailable =
                IsAcquisitionGradeHardwareId(
                    gpu.PnpDeviceId);

            dependencies.Add(
                Create(
                    DriverDependencyKind.Graphics,
                    DriverDependencyPriority.Optional,
                    gpu.Name,
                    gpu.Manufacturer,
                    gpu.PnpDeviceId,
                    installedVersion:
                        gpu.DriverVersion,
                    reason:
                        "A vendor graphics package can restore full acceleration, " +
                        "display controls, and power behavior after connectivity is secured.",
                    evidenceState:
                        identityAvailable
                            ? DependencyEvidenceState.Verified
                            : DependencyEvidenceState.Inferred,
                    dependencyConfidence:
                        0.90,
                    identityConfidence:
                        identityAvailable ? 0.92 : 0.45,
                    searchEligible:
                        identityAvailable,
                    evidence: new[]
                    {
                        gpu.PnpDeviceId,
                        gpu.DriverVersion
                    }));
        }
    }

    /// <summary>
    /// Scores live connectivity from 0 to 1. An unmatched interface scores 0, and a matched one
    /// starts at 0.30. For example, link up plus an IP address gives 0.30 + 0.15 + 0.15 = 0.60, and
    /// passing every check reaches 1.0. IsCurrentRouteCandidate does not affect the score.
    /// </summary>
    private static double CalculateOperationalConfidence(
    NetworkOperationalEvidence evidence)
    {
        if (!evidence.InterfaceMatched)
            return 0;

        double score = 0.30;

        if (evidence.LinkUp)
            score += 0.15;

        if (evidence.HasIpAddress)
            score += 0.15;

        if (evidence.HasDefaultGateway)
            score += 0.10;

        if (evidence.GatewayReachable)
            score += 0.10;

        if (evidence.DnsFunctional)
            score += 0.10;

        if (evidence.InternetReachable)
            score += 0.10;

        // The increments add up to exactly 0.70, so the cap only absorbs floating-point drift
        // above 1.0.
        return Math.Min(1.0, score);
    }

    /// <summary>
    /// Flattens the adapter identity and probe results into key=value strings in a fixed order,
    /// ending with the probe's summary sentence.
    /// </summary>
    private static IReadOnlyList<string> BuildNetworkEvidence(
    NetworkDriverIdentity adapter,
    NetworkOperationalEvidence operational)
    {
        return new[]
        {
        $"Physical={adapter.IsPhysical}",
        $"InterfaceId={adapter.InterfaceId}",
        $"MAC={adapter.MacAddress}",
        $"PNP={adapter.PnpDeviceId}",
        $"Provider={adapter.DriverProvider}",
        $"Version={adapter.DriverVersion}",
        $"INF={adapter.InfName}",
        $"Signed={adapter.IsSigned}",
        $"LinkUp={operational.LinkUp}",
        $"HasIP={operational.HasIpAddress}",
        $"Gateway={operational.HasDefaultGateway}",
        $"GatewayReachable={operational.GatewayReachable}",
        $"DNS={operational.DnsFunctional}",
        $"Internet={operational.InternetReachable}",
        $"RouteCandidate={operational.IsCurrentRouteCandidate}",
        operational.Summary
        };
    }

    /// <summary>
    /// Central factory for every dependency entry. The ID is a fresh Guid on each call, so
    /// identical inputs get different IDs from run to run.
    /// </summary>
    private static DriverDependency Create(
        DriverDependencyKind kind,
        DriverDependencyPriority priority,
        string deviceName,
        string manufacturer,
        string deviceIdentity,
        IReadOnlyList<string>? hardwareIds = null,
        string installedProvider = "Unknown",
        string installedVersion = "Unknown",
        string installedInf = "Unknown",
        bool installedDriverSigned = false,
        string reason = "",
        DependencyEvidenceState evidenceState =
            DependencyEvidenceState.Insufficient,
        double dependencyConfidence = 0,
        double identityConfidence = 0,
        double operationalConfidence = 0,
        double packageMatchConfidence = 0,
        bool searchEligible = false,
        bool acquisitionEligible = false,
        NetworkOperationalEvidence? operationalEvidence = null,
        IReadOnlyList<string>? evidence = null)
    {
        // Value normalises the name, manufacturer, identity and installed-driver fields, but
        // reason and the evidence items are passed through unchanged. Clamp keeps each confidence
        // in 0..1, so 1.2 becomes 1 and -0.1 becomes 0.
        return new DriverDependency(
            Guid.NewGuid(),
            kind,
            priority,
            Value(deviceName),
            Value(manufacturer),
            Value(deviceIdentity),
            hardwareIds ?? Array.Empty<string>(),
            Value(installedProvider),
            Value(installedVersion),
            Value(installedInf),
            installedDriverSigned,
            reason,
            evidenceState,
            Math.Clamp(
                dependencyConfidence,
                0,
                1),
            Math.Clamp(
                identityConfidence,
                0,
                1),
            Math.Clamp(
                operationalConfidence,
                0,
                1),
            Math.Clamp(
                packageMatchConfidence,
                0,
                1),
            searchEligible,
            acquisitionEligible,
            operationalEvidence,
            evidence ?? Array.Empty<string>());
    }

    /// <summary>
    /// Treats an ID as vendor-identified if it contains VEN_ (PCI style) or VID_ (USB style)
    /// anywhere, in any case. A blank or null ID fails.
    /// </summary>
    private static bool IsAcquisitionGradeHardwareId(
        string? value)
    {
        return
            !string.IsNullOrWhiteSpace(value) &&
            (
                value.Contains(
                    "VEN_",
                    StringComparison.OrdinalIgnoreCase) ||
                value.Contains(
                    "VID_",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null-tolerant, case-insensitive substring test. A null value returns false.
    /// </summary>
    private static bool Contains(
        string? value,
        string token)
    {
        return
            value?.Contains(
                token,
                StringComparison.OrdinalIgnoreCase) ??
            false;
    }

    /// <summary>
    /// Turns null, empty or whitespace into "Unknown" and trims everything else.
    /// </summary>
    private static string Value(
        string? value)
    {
        return
            string.IsNullOrWhiteSpace(value)
                ? "Unknown"
                : value.Trim();
    }
}
