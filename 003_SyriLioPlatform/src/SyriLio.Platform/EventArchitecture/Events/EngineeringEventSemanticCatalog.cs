/*
 * Turns engineering events into stable lowercase semantic keys, so history and analysis code can
 * identify an event without parsing its visible title. Two case-insensitive tables back it: one
 * maps assessment check keys to finding keys, the other maps exact display titles to event keys.
 * ForAssessment looks up a check key. Resolve prefers a semantic key already set on the event and
 * falls back to the title table otherwise. Inputs that match no entry get a fixed "unregistered"
 * key instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace SyriLio.Platform.EventArchitecture.Events;

/// <summary>
/// Stable semantic identity catalog. Visible titles remain operator language and must not be parsed by history or analysis engines.
/// </summary>
public static class EngineeringEventSemanticCatalog
{
    /// <summary>
    /// Lookups ignore case under ordinal rules, so "Platform.TPM" and "platform.tpm" reach the same
    /// entry. The initializer uses indexer assignment, so a repeated key would silently overwrite
    /// the earlier value instead of failing at type initialization. Every value follows the pattern
    /// "assessment.&lt;name&gt;.finding".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> AssessmentKeys =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["windows.version"] = "assessment.windows_version.finding",
            ["system.architecture"] = "assessment.system_architecture.finding",
            ["security.admin"] = "assessment.security_admin.finding",
            ["system.pendingrestart"] = "assessment.pending_restart.finding",
            ["platform.firmware"] = "assessment.platform_firmware.finding",
            ["platform.uefi"] = "assessment.platform_uefi.finding",
            ["platform.secureboot"] = "assessment.secure_boot.finding",
            ["platform.tpm"] = "assessment.tpm.finding",
            ["compatibility.cpu"] = "assessment.cpu_compatibility.finding",
            ["compatibility.windows11"] = "assessment.windows11_compatibility.finding",
            ["storage.available"] = "assessment.storage_available.finding",
            ["storage.health"] = "assessment.storage_health.finding",
            ["storage.cleanup"] = "assessment.storage_cleanup.finding",
            ["services.windowsupdate"] = "assessment.windows_update_service.finding",
            ["services.installer"] = "assessment.installer_service.finding",
            ["recovery.restorepoint"] = "assessment.restore_point.finding",
            ["environment.power"] = "assessment.power.finding",
            ["network.connectivity"] = "assessment.network_connectivity.finding",
            ["drivers.hardware"] = "assessment.driver_hardware.finding",
            ["drivers.network.plan"] = "assessment.network_driver_plan.finding",
            ["drivers.dependencies"] = "assessment.driver_dependencies.finding",
            ["drivers.vault"] = "assessment.driver_vault.finding",
            ["compatibility.prepared"] = "assessment.compatibility_prepared.finding",
            ["network.recovery.readiness"] = "assessment.network_recovery_readiness.finding"
        };

    /// <summary>
    /// Matches the whole title, ignoring case but not whitespace; Resolve does not trim titles.
    /// "Drive Awareness", "Drive Awareness Ready" and "Drive Awareness Degraded" are separate
    /// whole-string entries, not prefixes, and "Drive Awareness " with a trailing space matches
    /// none of them. Every value is already lowercase, so Resolve returns it without normalizing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TitleKeys =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cockpit First Paint Verified"] = "boot.cockpit.first_paint.verified",
            ["EVBEDEX Startup Session Opened"] = "boot.session.opened",
            ["Engineering Event Bus Online"] = "boot.event_bus.presentation_online",
            ["Interpretation Center Online"] = "boot.interpretation.presentation_online",
            ["Drive Awareness"] = "boot.drive_awareness.started",
            ["Drive Awareness Ready"] = "boot.drive_awareness.verified",
            ["Drive Awareness Degraded"] = "boot.drive_awareness.degraded",
            ["System Instrumentation Discovery Started"] = "boot.instrumentation.discovery.started",
            ["System Instrumentation Discovery Complete"] = "boot.instrumentation.discovery.verified",
            ["System Instrumentation Discovery Failed"] = "boot.instrumentation.discovery.failed",
            ["LibreHardwareMonitor Provider Initialization Started"] = "boot.instrumentation.provider.librehardwaremonitor.started",
            ["LibreHardwareMonitor Provider Initialization Verified"] = "boot.instrumentation.provider.librehardwaremonitor.verified",
            ["Telemetry First Coherent Report Published"] = "boot.telemetry.first_coherent_report",
            ["Telemetry Readiness Gate Resolved"] = "boot.telemetry.readiness.ready",
            ["Telemetry Readiness Gate Resolved Degraded"] = "boot.telemetry.readiness.degraded",
            ["Hardware Truth Dependency Satisfied"] = "boot.hardware_truth.telemetry_prerequisite.verified",
            ["Hardware Truth Evaluation"] = "boot.hardware_truth.evaluation.started",
            ["Hardware Truth Established"] = "boot.hardware_truth.established",
            ["Engineering Workspace Ready"] = "boot.workspace.presentation_ready",
            ["Mission State Ready"] = "boot.acceptance.ready_legacy_projection",
            ["License Verified"] = "owner.authorization.license_verified",
            ["Terms Accepted"] = "owner.authorization.terms_accepted",
            ["Automation Authorization Granted"] = "owner.authorization.automation_granted",
            ["Provisioning Authorization Recorded"] = "owner.authorization.provisioning_recorded",
            ["EVBEDEX Safety Checkpoint Started"] = "cede.safety_checkpoint.started",
            ["ISO Discovery Started"] = "media.iso_discovery.started",
            ["Media Acquisition Started"] = "media.acquisition.started",
            ["Provisioning Route Selected"] = "provisioning.route.selected",
            ["Windows Setup Preflight Started"] = "windows_setup.preflight.started",
            ["Windows Setup Opening"] = "windows_setup.opening",
            ["Assessment Running"] = "assessment.lifecycle.started",
            ["Scan / Prepare Accepted"] = "assessment.acceptance.verified",
            ["Windows Setup Progress Source"] = "windows_setup.progress.source_observed",
            ["Windows 11 Installation Progress"] = "windows_setup.progress.observed",
            ["Post-Provision Network Reset"] = "post_provision.network_reset.lifecycle",
            ["Post-Provision Reboot Evidence"] = "post_provision.network_reset.reboot_evidence",
            ["Post-Provision Network Restored"] = "post_provision.network_restoration.verified",
            ["Post-Provision Driver Inventory"] = "post_provision.driver.inventory",
            ["Post-Provision Driver Decision"] = "post_provision.driver.decision",
            ["Post-Provision Driver Install"] = "post_provision.driver.install",
            ["Post-Provision Driver Verification"] = "post_provision.driver.verification",
            ["Post-Provision Windows Update"] = "post_provision.update.lifecycle",
            ["Post-Provision Update Discovery"] = "post_provision.update.discovery",
            ["Post-Provision Update Classification"] = "post_provision.update.classification",
            ["Post-Provision Update Install"] = "post_provision.update.install",
            ["Post-Provision Update Reboot Decision"] = "post_provision.update.reboot_decision",
            ["Post-Provision Update Reboot Evidence"] = "post_provision.update.reboot_evidence",
            ["Post-Provision Update Rescan"] = "post_provision.update.rescan",
            ["Post-Provision Update Verification"] = "post_provision.update.verification",
            ["Post-Provision Cleanup"] = "post_provision.cleanup.lifecycle",
            ["Post-Provision Finalization"] = "post_provision.finalization.lifecycle"
        };

    /// <summary>
    /// Example: "storage.health" and "STORAGE.HEALTH" both yield
    /// "assessment.storage_health.finding", while "storage.unknown" yields
    /// "assessment.unregistered.finding". The key must not be null, because Dictionary.TryGetValue
    /// throws ArgumentNullException for a null key.
    /// </summary>
    public static string ForAssessment(string key)
        => !AssessmentKeys.TryGetValue(key, out var semanticKey)
            ? "assessment.unregistered.finding"
            : semanticKey;

    /// <summary>
    /// EngineeringEventBus.Publish calls this and writes the result back into EventSemanticKey. If
    /// the same event is published again, the first branch therefore returns the same key, and the
    /// title is not consulted a second time.
    /// </summary>
    public static string Resolve(EngineeringEvent engineeringEvent)
    {
        // A blank or whitespace-only explicit key counts as absent and falls through to the title
        // lookup. A real key is trimmed and lowercased with invariant culture, so "
        // Boot.Session.Opened " becomes "boot.session.opened" on any machine locale.
        if (!string.IsNullOrWhiteSpace(engineeringEvent.EventSemanticKey))
            return engineeringEvent.EventSemanticKey.Trim().ToLowerInvariant();
        // A null title becomes an empty string, which keeps TryGetValue from throwing. No entry
        // matches the empty string, so the result is "system.event.unregistered".
        var title = engineeringEvent.Title ?? string.Empty;

        // Example: the title "drive awareness ready" matches "Drive Awareness Ready" and returns
        // "boot.drive_awareness.verified". A title that is not in the table returns
        // "system.event.unregistered".
        return TitleKeys.TryGetValue(title, out var semanticKey)
            ? semanticKey
            : "system.event.unregistered";
    }
}
