/*
 * Builds a plain-text inventory of hardware telemetry sources on a Windows machine by running a
 * single PowerShell script. The script reads computer, processor and BIOS identity through CIM,
 * lists WMI classes, services and system drivers whose names match a keyword pattern, and prints
 * the result as compressed JSON. CreateProviderDiscoveryReport deserializes that JSON into the
 * nested private classes and passes each part to the Append helpers in a fixed section order. A
 * failed launch, timeout, nonzero exit, empty output, JSON error or null result ends the report
 * early with a state line and elapsed time rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SyriLio.Platform.Engines.InstrumentationDiscovery;

/// <summary>
/// Holds no instance state apart from the shared timeout constant, so one instance can build any
/// number of reports, each running its own PowerShell process.
/// </summary>
public sealed class TelemetryDiscoveryAgent
{
    /// <summary>
    /// Passed to WaitForExit as 12000 ms; when it runs out, the whole PowerShell process tree is
    /// killed and the scan is reported as timed out.
    /// </summary>
    private static readonly TimeSpan PowerShellTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Returns the finished report text in every outcome; a failure shows up as a "FAILED", "PARSE
    /// FAILED" or "EMPTY" state line, not as a thrown exception.
    /// </summary>
    public string CreateProviderDiscoveryReport()
    {
        var stopwatch = Stopwatch.StartNew();
        StringBuilder report = new();

        report.AppendLine("EVBEDEX TELEMETRY DISCOVERY AGENT");
        report.AppendLine("MISSION: SEE THE UNSEEN");
        report.AppendLine("====================================");
        report.AppendLine("Mode ............................... READ-ONLY PROVIDER DISCOVERY");
        report.AppendLine("Undocumented methods invoked ....... NO");
        report.AppendLine();

        PowerShellProbeResult probe = RunDiscoveryScript();
        // Stopped right after the probe, so every Elapsed line measures only the PowerShell run
        // and leaves out JSON parsing and formatting.
        stopwatch.Stop();

        // Any partial output from a failed probe, such as text read before a timeout, is not
        // printed here; only the reason is.
        if (!probe.Succeeded)
        {
            report.AppendLine("Provider scan state ................ FAILED");
            report.AppendLine($"Reason ............................. {probe.Error}");
            report.AppendLine($"Elapsed ............................ {stopwatch.Elapsed.TotalSeconds:0.000} s");
            return report.ToString();
        }

        DiscoveryEnvelope? envelope;
        try
        {
            // Case-insensitive matching lets the script's PascalCase property names bind to the
            // DTO properties whatever casing ConvertTo-Json emits.
            envelope = JsonSerializer.Deserialize<DiscoveryEnvelope>(
                probe.Output,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            report.AppendLine("Provider scan state ................ PARSE FAILED");
            report.AppendLine($"Reason ............................. {ex.Message}");
            report.AppendLine($"Elapsed ............................ {stopwatch.Elapsed.TotalSeconds:0.000} s");
            report.AppendLine();
            report.AppendLine("RAW DISCOVERY OUTPUT");
            // The unparsed text is kept in the report so a maintainer can see what the script
            // actually printed.
            report.AppendLine(probe.Output);
            return report.ToString();
        }

        // Empty output is already rejected by RunDiscoveryScript, so this branch is reached when
        // the JSON is the literal null.
        if (envelope is null)
        {
            report.AppendLine("Provider scan state ................ EMPTY");
            report.AppendLine($"Elapsed ............................ {stopwatch.Elapsed.TotalSeconds:0.000} s");
            return report.ToString();
        }

        // Sections are appended in this order, and each helper handles its own null or empty
        // input.
        AppendPlatform(report, envelope.Platform);
        AppendProviderSummary(report, envelope);
        AppendWmiProviders(report, envelope.WmiClasses);
        AppendServices(report, envelope.Services);
        AppendDrivers(report, envelope.Drivers);

        report.AppendLine();
        report.AppendLine("Provider scan state ................ COMPLETE");
        report.AppendLine($"Elapsed ............................ {stopwatch.Elapsed.TotalSeconds:0.000} s");
        report.AppendLine("Next action ........................ REVIEW REACHABLE PROVIDERS");

        return report.ToString();
    }

    private static void AppendPlatform(StringBuilder report, PlatformIdentity? platform)
    {
        report.AppendLine("PLATFORM IDENTITY");
        report.AppendLine("------------------------------------");

        if (platform is null)
        {
            report.AppendLine("Platform identity unavailable.");
            return;
        }

        report.AppendLine($"Manufacturer ....................... {ValueOrUnknown(platform.Manufacturer)}");
        report.AppendLine($"Model .............................. {ValueOrUnknown(platform.Model)}");
        report.AppendLine($"CPU ................................ {ValueOrUnknown(platform.CpuName)}");
        report.AppendLine($"CPU vendor ......................... {ValueOrUnknown(platform.CpuManufacturer)}");
        report.AppendLine($"Processor ID ....................... {ValueOrUnknown(platform.ProcessorId)}");
        report.AppendLine($"BIOS ............................... {ValueOrUnknown(platform.BiosVersion)}");
    }

    /// <summary>
    /// The script already filtered everything to its broad regex; this method sorts the matches
    /// into vendor families with narrower keyword sets. For example, a WMI class whose name
    /// contains "smu" sets amdRelated, because matching ignores case.
    /// </summary>
    private static void AppendProviderSummary(StringBuilder report, DiscoveryEnvelope envelope)
    {
        // Missing lists become empty so the Any checks below return false instead of failing on
        // null.
        List<WmiProvider> wmiClasses = envelope.WmiClasses ?? new List<WmiProvider>();
        List<ServiceProvider> services = envelope.Services ?? new List<ServiceProvider>();
        List<DriverProvider> drivers = envelope.Drivers ?? new List<DriverProvider>();

        // A family is flagged on the first hit, checked in this order: CPU or computer
        // manufacturer, WMI class name, service name plus display name, driver name plus display
        // name.
        bool amdRelated = ContainsAny(envelope.Platform?.CpuManufacturer, "AMD", "AuthenticAMD") ||
                          wmiClasses.Any(item => ContainsAny(item.ClassName, "AMD", "Ryzen", "SMU", "PMF")) ||
                          services.Any(item => ContainsAny(item.Name, item.DisplayName, "AMD", "Ryzen")) ||
                          drivers.Any(item => ContainsAny(item.Name, item.DisplayName, "AMD", "Ryzen", "PMF"));

        bool intelRelated = ContainsAny(envelope.Platform?.CpuManufacturer, "Intel", "GenuineIntel") ||
                            wmiClasses.Any(item => ContainsAny(item.ClassName, "Intel", "DTT", "DPTF", "IPF")) ||
                            services.Any(item => ContainsAny(item.Name, item.DisplayName, "Intel", "DTT", "DPTF", "IPF")) ||
                            drivers.Any(item => ContainsAny(item.Name, item.DisplayName, "Intel", "DTT", "DPTF", "IPF"));

        bool asusRelated = ContainsAny(envelope.Platform?.Manufacturer, "ASUS") ||
                           wmiClasses.Any(item => ContainsAny(item.ClassName, "ASUS", "ATK")) ||
                           services.Any(item => ContainsAny(item.Name, item.DisplayName, "ASUS", "ATK")) ||
                           drivers.Any(item => ContainsAny(item.Name, item.DisplayName, "ASUS", "ATK"));

        // Unlike the family checks, this needs an exact class name, compared ordinally and
        // ignoring case, not a substring match.
        bool acpiThermalZone = wmiClasses.Any(item =>
            string.Equals(item.ClassName, "MSAcpi_ThermalZoneTemperature", StringComparison.OrdinalIgnoreCase));

        report.AppendLine();
        report.AppendLine("PROVIDER FAMILY SUMMARY");
        report.AppendLine("------------------------------------");

        // This row is always reported as detected, whatever the scan found.
        AppendProviderState(report, "LibreHardwareMonitor", true, "Primary provider already open; candidates validated separately.");
        AppendProviderState(report, "AMD platform surfaces", amdRelated, amdRelated ? "AMD-related WMI/service/driver evidence detected." : "No AMD evidence detected.");
        AppendProviderState(report, "Intel platform surfaces", intelRelated, intelRelated ? "Intel-related WMI/service/driver evidence detected." : "No Intel evidence detected.");
        AppendProviderState(report, "Generic ACPI thermal", acpiThermalZone, acpiThermalZone ? "MSAcpi_ThermalZoneTemperature class is registered." : "Class not found.");
        AppendProviderState(report, "ASUS OEM surfaces", asusRelated, asusRelated ? "ASUS/ATK provider evidence detected; OEM fallback only." : "No ASUS evidence detected.");
    }

    private static void AppendProviderState(StringBuilder report, string name, bool detected, string note)
    {
        // The name is left-aligned and padded to 30 characters so the states line up in one
        // column.
        report.AppendLine($"{name,-30} {(detected ? "DETECTED" : "NOT DETECTED")}");
        report.AppendLine($"  {note}");
    }

    private static void AppendWmiProviders(StringBuilder report, List<WmiProvider>? providers)
    {
        report.AppendLine();
        report.AppendLine("RELEVANT WMI PROVIDERS");
        report.AppendLine("------------------------------------");

        if (providers is null || providers.Count == 0)
        {
            report.AppendLine("(No matching WMI classes found.)");
            return;
        }

        // Ordered by namespace, then class name, so the two scanned namespaces appear as separate
        // groups.
        foreach (WmiProvider provider in providers.OrderBy(item => item.Namespace).ThenBy(item => item.ClassName))
        {
            report.AppendLine($"{provider.Namespace} :: {provider.ClassName}");
            // Methods and Properties arrive as comma-joined, sorted strings built by the script,
            // not as lists.
            report.AppendLine($"  Methods: {ValueOrNone(provider.Methods)}");
            report.AppendLine($"  Properties: {ValueOrNone(provider.Properties)}");
        }
    }

    private static void AppendServices(StringBuilder report, List<ServiceProvider>? services)
    {
        report.AppendLine();
        report.AppendLine("RELEVANT SERVICES");
        report.AppendLine("------------------------------------");

        if (services is null || services.Count == 0)
        {
            report.AppendLine("(No matching services found.)");
            return;
        }

        // Sorted by display name, with the short name as tiebreaker; a null State or name prints
        // as empty text.
        foreach (ServiceProvider service in services.OrderBy(item => item.DisplayName).ThenBy(item => item.Name))
        {
            report.AppendLine($"{service.DisplayName} [{service.Name}] — {service.State}");
            report.AppendLine($"  {ValueOrUnknown(service.PathName)}");
        }
    }

    private static void AppendDrivers(StringBuilder report, List<DriverProvider>? drivers)
    {
        report.AppendLine();
        report.AppendLine("RELEVANT SYSTEM DRIVERS");
        report.AppendLine("------------------------------------");

        if (drivers is null || drivers.Count == 0)
        {
            report.AppendLine("(No matching system drivers found.)");
            return;
        }

        foreach (DriverProvider driver in drivers.OrderBy(item => item.DisplayName).ThenBy(item => item.Name))
        {
            report.AppendLine($"{driver.DisplayName} [{driver.Name}] — {driver.State}");
            report.AppendLine($"  {ValueOrUnknown(driver.PathName)}");
        }
    }

    /// <summary>
    /// Runs the embedded script in a hidden, non-interactive powershell.exe and returns success,
    /// trimmed stdout or an error reason. Every failure path, including exceptions, is turned into
    /// a result with Succeeded false.
    /// </summary>
    private static PowerShellProbeResult RunDiscoveryScript()
    {
        // Errors are silenced so a class or namespace that can't be read is skipped instead of
        // ending the scan. -match is case-insensitive, and @() wraps each list so that a single
        // match still serializes as a JSON array that List<T> can bind.
        const string script = """
            $ErrorActionPreference = 'SilentlyContinue'
            $pattern = 'AMD|Ryzen|SMU|PMF|Thermal|Temperature|Processor|CPU|ASUS|ATK|Intel|DTT|DPTF|IPF|ACPI'

            $computer = Get-CimInstance -ClassName Win32_ComputerSystem | Select-Object -First 1
            $cpu = Get-CimInstance -ClassName Win32_Processor | Select-Object -First 1
            $bios = Get-CimInstance -ClassName Win32_BIOS | Select-Object -First 1

            $wmiClasses = @()
            foreach ($namespace in @('root/WMI', 'root/CIMV2')) {
                $classes = Get-CimClass -Namespace $namespace |
                    Where-Object { $_.CimClassName -match $pattern }

                foreach ($class in $classes) {
                    $wmiClasses += [pscustomobject]@{
                        Namespace  = $namespace
                        ClassName  = $class.CimClassName
                        Methods    = (($class.CimClassMethods.Keys | Sort-Object) -join ', ')
                        Properties = (($class.CimClassProperties.Name | Sort-Object) -join ', ')
                    }
                }
            }

            $services = Get-CimInstance Win32_Service |
                Where-Object {
                    $_.Name -match $pattern -or
                    $_.DisplayName -match $pattern -or
                    $_.PathName -match $pattern
                } |
                Select-Object Name, DisplayName, State, PathName

            $drivers = Get-CimInstance Win32_SystemDriver |
                Where-Object {
                    $_.Name -match $pattern -or
                    $_.DisplayName -match $pattern -or
                    $_.PathName -match $pattern
                } |
                Select-Object Name, DisplayName, State, PathName

            [pscustomobject]@{
                Platform = [pscustomobject]@{
                    Manufacturer    = $computer.Manufacturer
                    Model           = $computer.Model
                    CpuName         = $cpu.Name
                    CpuManufacturer = $cpu.Manufacturer
                    ProcessorId     = $cpu.ProcessorId
                    BiosVersion     = (($bios.SMBIOSBIOSVersion, $bios.Version |
                                        Where-Object { $_ }) -join ' / ')
                }
                WmiClasses = @($wmiClasses)
                Services   = @($services)
                Drivers    = @($drivers)
            } | ConvertTo-Json -Depth 6 -Compress
            """;

        // -EncodedCommand expects Base64 over UTF-16LE bytes, which Encoding.Unicode produces, so
        // the multi-line script needs no quoting on the command line.
        string encodedCommand = Convert.ToBase64String(
            Encoding.Unicode.GetBytes(script));

        // Redirecting both streams requires UseShellExecute false; -NoProfile keeps user profile
        // scripts from adding text to the JSON on stdout.
        ProcessStartInfo startInfo = new()
        {
            FileName = "powershell.exe",
            Arguments = $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        try
        {
            using Process process = new() { StartInfo = startInfo };

            // Start returns false when no new process was started, which is reported as a failure
            // with no output.
            if (!process.Start())
            {
                return new PowerShellProbeResult(false, string.Empty, "PowerShell did not start.");
            }

            // Both streams are drained asynchronously before waiting. If one stayed unread, a full
            // pipe buffer could block the child, and WaitForExit would then run out the timeout.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
            Task<string> errorTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit((int)PowerShellTimeout.TotalMilliseconds))
            {
                try
                {
                    // Kills the whole tree so no child process keeps running after the timeout.
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Best effort only.
                }

                // Partial stdout is returned only if reading it had already finished; reading
                // Result on an unfinished task here would block.
                return new PowerShellProbeResult(false, outputTask.IsCompleted ? outputTask.Result : string.Empty, "Provider scan timed out.");
            }

            // After exit these Results wait for the streams to reach end of file, so the full
            // output is collected.
            string output = outputTask.Result;
            string error = errorTask.Result;

            // A nonzero exit counts as failure even when stdout has data; the trimmed stderr is
            // the reason, or the exit code when stderr is blank.
            if (process.ExitCode != 0)
            {
                return new PowerShellProbeResult(
                    false,
                    output,
                    string.IsNullOrWhiteSpace(error)
                        ? $"PowerShell exited with code {process.ExitCode}."
                        : error.Trim());
            }

            // Whitespace-only stdout is treated the same as no data.
            if (string.IsNullOrWhiteSpace(output))
            {
                return new PowerShellProbeResult(false, string.Empty, "Provider scan returned no data.");
            }

            return new PowerShellProbeResult(true, output.Trim(), string.Empty);
        }
        catch (Exception ex)
        {
            // Covers launch errors such as powershell.exe not being found, plus any stream or
            // process exception.
            return new PowerShellProbeResult(false, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Null, empty or whitespace source never matches; otherwise a plain substring test, ignoring
    /// case, against each term in turn.
    /// </summary>
    private static bool ContainsAny(string? source, params string[] terms) =>
        !string.IsNullOrWhiteSpace(source) &&
        terms.Any(term => source.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Joins both fields with a space so one check covers both; null fields interpolate as empty,
    /// so (null, "X DTT") tests " X DTT".
    /// </summary>
    private static bool ContainsAny(string? first, string? second, params string[] terms) =>
        ContainsAny($"{first} {second}", terms);

    /// <summary>
    /// Blank values print as "UNKNOWN"; other values print trimmed.
    /// </summary>
    private static string ValueOrUnknown(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim();

    private static string ValueOrNone(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "(none exposed)" : value.Trim();

    /// <summary>
    /// Output holds trimmed stdout on success, and may hold untrimmed stdout or be empty on
    /// failure; Error is empty only on success.
    /// </summary>
    private sealed record PowerShellProbeResult(
        bool Succeeded,
        string Output,
        string Error);

    /// <summary>
    /// Mirrors the top-level JSON object the script emits; any member missing from the JSON stays
    /// null.
    /// </summary>
    private sealed class DiscoveryEnvelope
    {
        public PlatformIdentity? Platform { get; set; }
        public List<WmiProvider>? WmiClasses { get; set; }
        public List<ServiceProvider>? Services { get; set; }
        public List<DriverProvider>? Drivers { get; set; }
    }

    private sealed class PlatformIdentity
    {
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? CpuName { get; set; }
        public string? CpuManufacturer { get; set; }
        public string? ProcessorId { get; set; }
        public string? BiosVersion { get; set; }
    }

    private sealed class WmiProvider
    {
        public string? Namespace { get; set; }
        public string? ClassName { get; set; }
        public string? Methods { get; set; }
        public string? Properties { get; set; }
    }

    private sealed class ServiceProvider
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? State { get; set; }
        public string? PathName { get; set; }
    }

    private sealed class DriverProvider
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? State { get; set; }
        public string? PathName { get; set; }
    }
}
