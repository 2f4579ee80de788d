/*
 * Activates a license key by getting a machine fingerprint, sending the trimmed key and that
 * fingerprint to an API client, and keeping the returned license in memory only when the result is
 * authorized. Each activation publishes its progress events to the shared engineering event bus
 * under one correlation id. Restore sets the held license directly, with no API call and no event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.EventArchitecture.Events;

namespace SyriLio.Platform.Engines.Licensing;

public sealed class LicensingEngine : ILicensingEngine
{
    private readonly ILicenseFingerprintProvider _fingerprintProvider;
    private readonly ILicenseApiClient _apiClient;

    public LicensingEngine(ILicenseFingerprintProvider fingerprintProvider, ILicenseApiClient apiClient)
    {
        _fingerprintProvider = fingerprintProvider;
        _apiClient = apiClient;
    }

    public LicenseInfo? CurrentLicense { get; private set; }
    /// <summary>
    /// Authorization here means only that a license object is held; nothing else about it is
    /// checked.
    /// </summary>
    public bool IsAuthorized => CurrentLicense is not null;

    /// <summary>
    /// Skips the fingerprint and API steps and publishes nothing, so the caller must supply a
    /// license it already accepts.
    /// </summary>
    public void Restore(LicenseInfo license) => CurrentLicense = license;

    public async Task<LicenseActivationResult> ActivateAsync(
        string licenseKey,
        CancellationToken cancellationToken = default)
    {
        // A fresh id per call ties together the Started, fingerprint and result events of this one
        // activation.
        var correlationId = Guid.NewGuid();
        Publish("Activation requested", "EVBEDEX is securely validating this license.",
            EngineeringOutcome.Started, correlationId);

        // Started has already been published, so a blank key ends with no failure event, and
        // CurrentLicense keeps whatever value it had.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseActivationResult
            {
                Message = "Enter a SyriLio license key.",
                FailureCode = "KEY_REQUIRED"
            };

        var fingerprint = await _fingerprintProvider.GetFingerprintAsync(cancellationToken);
        Publish("Fingerprint generated", string.Empty, EngineeringOutcome.Completed, correlationId);

        // Trimming means a key pasted with surrounding spaces is sent the same as the bare key.
        var result = await _apiClient.ActivateAsync(licenseKey.Trim(), fingerprint, cancellationToken);
        // A rejected activation clears any license held before, so a failed re-activation leaves
        // the engine unauthorized.
        CurrentLicense = result.IsAuthorized ? result.License : null;
        Publish(
            result.IsAuthorized ? "License authorized" : "License rejected",
            result.Message,
            result.IsAuthorized ? EngineeringOutcome.Verified : EngineeringOutcome.Failed,
            correlationId);

        return result;
    }

    private static void Publish(
        string title,
        string owner,
        EngineeringOutcome outcome,
        Guid correlationId)
    {
        // Failed events carry confidence 0.98; Started, Completed and Verified all carry 1.00.
        static double resultConfidence(EngineeringOutcome o) => o switch
        {
            EngineeringOutcome.Failed => 0.98,
            _ => 1.00
        };

        // Severity follows outcome: Failed gives Error, Verified gives Verified, and Started or
        // Completed give Information.
        EngineeringEventBus.Instance.Publish(new EngineeringEvent
        {
            Engine = EngineeringEngine.Licensing,
            Category = EngineeringCategory.Security,
            Severity = outcome is EngineeringOutcome.Failed ? EngineeringSeverity.Error :
                outcome is EngineeringOutcome.Verified ? EngineeringSeverity.Verified :
                EngineeringSeverity.Information,
            Outcome = outcome,
            Lifecycle = EngineeringLifecyclePolicy.FromOutcome(outcome),
            Title = title,
            OwnerNarrative = owner,
            EngineeringNarrative = $"LICENSING | {title.ToUpperInvariant()}",
            MatrixNarrative = $"LICENSING_ENGINE -> {outcome.ToString().ToUpperInvariant()}",
            CorrelationId = correlationId,
            Confidence = resultConfidence(outcome)
        });
    }
}
