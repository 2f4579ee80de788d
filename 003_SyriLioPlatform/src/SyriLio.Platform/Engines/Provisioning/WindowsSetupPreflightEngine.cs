/*
 * Gates the opening of Windows Setup. Run blocks on mounting the ISO, treats a caught mount
 * failure as no mount, reads the servicing state, lets Decide choose the outcome and publishes one
 * pass-or-hold event. Decide checks in order for an existing mount folder, setup.exe at its root,
 * a conclusive servicing read and no pending restart. The first check that fails decides the
 * result.
 */
using SyriLio.Platform.Engines.MediaAcquisition;
using SyriLio.Platform.EventArchitecture.Events;
using SyriLio.Platform.Evbedex.Continuity;

namespace SyriLio.Platform.Engines.Provisioning;

public sealed record WindowsSetupPreflightResult(
    bool Success,
    bool ServicingRestartRequired,
    string? SetupPath,
    string EngineeringDetail,
    string Message);

/// <summary>
/// Gate before Windows Setup opens: the accepted ISO is mounted (mounted here when it is not attached) and holds setup.exe, and Windows
/// servicing does not require a restart first (Setup and servicing must not compete).
/// </summary>
public sealed class WindowsSetupPreflightEngine
{
    private readonly EngineeringEventBus _eventBus;

    public WindowsSetupPreflightEngine(EngineeringEventBus? eventBus)
    {
        // Without an injected bus, events go to the shared instance.
        _eventBus = eventBus ?? EngineeringEventBus.Instance;
    }

    public WindowsSetupPreflightResult Run(string isoPath, ProvisioningRoute route)
    {
        string? mountRoot;
        try
        {
            // Blocks on the async mount. Only the three caught exception types become a null
            // mount; other exceptions propagate.
            mountRoot = MctSemanticAutomationEngine.MountAsync(isoPath, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            mountRoot = null;
        }

        // The servicing probe runs even when mounting failed, though Decide then returns before
        // looking at it.
        var result = Decide(isoPath, mountRoot, WindowsServicingStateProbe.Observe(), route);
        _eventBus.Publish(new EngineeringEvent
        {
            Engine = EngineeringEngine.WindowsSetup,
            Category = EngineeringCategory.Provisioning,
            Severity = result.Success ? EngineeringSeverity.Verified : EngineeringSeverity.Warning,
            Outcome = result.Success ? EngineeringOutcome.Verified : EngineeringOutcome.Blocked,
            Lifecycle = EngineeringLifecyclePolicy.FromOutcome(result.Success ? EngineeringOutcome.Verified : EngineeringOutcome.Blocked),
            Title = result.Success ? "Windows Setup Preflight Passed" : "Windows Setup Preflight Held",
            OwnerNarrative = result.Message,
            EngineeringNarrative = result.EngineeringDetail,
            MatrixNarrative = $"SETUP:PREFLIGHT ROUTE={route} RESULT={(result.Success ? "PASS" : "HOLD")}",
            Details = result.EngineeringDetail
        });
        return result;
    }

    /// <summary>
    /// The order matters: an inconclusive read holds Setup before the pending check, so
    /// ServicingRestartRequired is set only when the read was conclusive and a restart is pending.
    /// </summary>
    internal static WindowsSetupPreflightResult Decide(string isoPath, string? mountRoot, WindowsServicingStateObservation servicing, ProvisioningRoute route)
    {
        if (string.IsNullOrWhiteSpace(mountRoot) || !Directory.Exists(mountRoot))
            return new(false, false, null, $"ISO={isoPath}; Mount=<none>", "The accepted Windows 11 ISO is not mounted.");

        var setup = Path.Combine(mountRoot, "setup.exe");
        if (!File.Exists(setup))
            return new(false, false, null, $"ISO={isoPath}; Mount={mountRoot}; setup.exe=<missing>", "The mounted media does not contain Windows Setup.");

        if (!servicing.IsConclusive)
            return new(false, false, setup, servicing.Evidence, "Windows servicing state could not be read; Setup is held.");

        // This is the only branch that sets ServicingRestartRequired to true.
        if (servicing.IsPending)
            return new(false, true, setup, servicing.Evidence, "Windows has a servicing restart pending; it must finish before Windows Setup.");

        // Once setup.exe is found, every result carries its path as SetupPath, including the two
        // servicing holds.
        return new(true, false, setup, $"Route={route}; Setup={setup}; {servicing.Evidence}", "Windows Setup may open from the verified media.");
    }
}
