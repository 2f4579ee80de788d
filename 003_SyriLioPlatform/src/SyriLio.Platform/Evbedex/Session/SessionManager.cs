/*
 * Holds the owner's licence session. InitializeAsync restores a saved licence at start, and
 * ApplyLicenseAsync stores a new one. Restoration keeps the file only when its hardware hash and
 * fingerprint version match the current fingerprint. Both methods run under one semaphore and
 * raise SessionChanged only after releasing it. OwnerSession is a display view built from the
 * licence's name and email.
 */
using System.Text.Json;
using SyriLio.Platform.Contracts.Licensing;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Evbedex.Session;

public sealed class OwnerSession
{
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// The trimmed full name is used when anything remains, otherwise Email. First name "Ann" with
    /// an empty last name gives "Ann", and two empty names give the email.
    /// </summary>
    public string DisplayName => $"{FirstName} {LastName}".Trim() is { Length: > 0 } name ? name : Email;
}

/// <summary>
/// The owner's session: the licence the licence server authorized on this computer and the owner it
/// names, saved under the runtime Session folder and restored at the next start. Without a saved
/// authorized licence bound to this computer's hardware fingerprint nothing is restored.
/// </summary>
public sealed class SessionManager
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// A single-holder async gate; it is not reentrant, which is why events are raised only after
    /// Release.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILicenseFingerprintProvider _fingerprintProvider;

    public SessionManager(ILicenseFingerprintProvider fingerprintProvider)
    {
        _fingerprintProvider = fingerprintProvider ?? throw new ArgumentNullException(nameof(fingerprintProvider));
    }

    public event EventHandler? SessionChanged;

    public bool IsRestored { get; private set; }

    public OwnerSession? Owner { get; private set; }

    public LicenseInfo? License { get; private set; }

    public string SessionPath => Path.Combine(RuntimePaths.Session, "owner-session.json");

    public async Task InitializeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // A missing file returns before anything is set, so IsRestored stays false and no
            // event fires.
            if (!File.Exists(SessionPath))
                return;

            try
            {
                // Corrupt JSON clears the licence, while I/O errors propagate after the finally
                // block releases the gate.
                License = JsonSerializer.Deserialize<LicenseInfo>(await File.ReadAllTextAsync(SessionPath), Json);
            }
            catch (JsonException)
            {
                License = null;
            }

            if (License is not null)
            {
                var fingerprint = await _fingerprintProvider.GetFingerprintAsync();
                // The hardware hash is compared ignoring case, but the fingerprint version must
                // match exactly; either mismatch discards the saved licence.
                if (!string.Equals(License.HardwareHash, fingerprint.HardwareHash, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(License.FingerprintVersion, fingerprint.Version, StringComparison.Ordinal))
                    License = null;
            }

            Owner = License is null ? null : ToOwner(License);
            // IsRestored is true only for a licence that was loaded and matched this computer.
            IsRestored = License is not null;
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate so a handler can call back into ApplyLicenseAsync without
        // deadlocking on the semaphore.
        if (IsRestored)
            SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ApplyLicenseAsync(LicenseInfo license)
    {
        ArgumentNullException.ThrowIfNull(license);
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(RuntimePaths.Session);
            // Writing a temporary file and then moving it over the target replaces the session
            // file as a whole.
            var temp = SessionPath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(license, Json));
            File.Move(temp, SessionPath, overwrite: true);
            // An applied licence is stored without a fingerprint check and leaves IsRestored
            // unchanged.
            License = license;
            Owner = ToOwner(license);
        }
        finally
        {
            _gate.Release();
        }

        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the same instance held in License, or null.
    /// </summary>
    public LicenseInfo? ToLicenseInfo() => License;

    private static OwnerSession ToOwner(LicenseInfo license) =>
        new() { FirstName = license.FirstName, LastName = license.LastName, Email = license.Email };
}
