/*
 * Stores and checks a single owner password as a salted PBKDF2-HMAC-SHA256 verifier in a JSON file
 * under the runtime settings folder, and tracks an in-memory unlocked flag. EnsureInitializedAsync
 * loads and validates that file once, and every public password operation calls it before working
 * on the cached record. Setting or changing the password builds a fresh record and writes it
 * through a temporary file, while unlocking only compares a newly derived verifier with the stored
 * one. A one-slot semaphore serialises loading and writes; public methods take it only after
 * initialisation because it is not reentrant.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Evbedex.OwnerSecurity;

/// <summary>
/// Owns the locally stored verifier for the single Owner Master Password.
/// The value is never written back to disk; only PBKDF2-derived verifier material is persisted.
/// </summary>
public sealed class OwnerSecurityService
{
    private const string FileName = "owner-security.json";
    private const int SchemaVersion = 1;
    /// <summary>
    /// Iteration count for new records only; Verify uses the count stored in each record, so
    /// changing this leaves existing records usable as long as they stay above IsValidRecord's
    /// 100,000 floor.
    /// </summary>
    private const int KdfIterations = 600_000;
    private const int SaltLength = 32;
    /// <summary>
    /// Must stay 32: the stored verifier is an HMAC-SHA256 output, which is always 32 bytes, and
    /// IsValidRecord requires the verifier to decode to exactly DerivedLength bytes.
    /// </summary>
    private const int DerivedLength = 32;
    private const string KdfName = "PBKDF2-HMAC-SHA256";

    /// <summary>
    /// Fixed message that the derived key authenticates; changing it makes every stored verifier
    /// fail to match.
    /// </summary>
    private static readonly byte[] VerifierContext =
        Encoding.UTF8.GetBytes("PELRALOR.SyriLio.OwnerMasterPassword.Verifier.v1");

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new() { WriteIndented = true };
    private OwnerSecurityRecord? _record;
    /// <summary>
    /// Set only after a missing file or a valid record is seen; a failed load leaves it false so
    /// the next call tries again.
    /// </summary>
    private bool _initialized;

    public string SecurityPath => Path.Combine(RuntimePaths.Settings, FileName);

    /// <summary>
    /// Reflects the cached record, so it reads false until EnsureInitializedAsync has completed.
    /// </summary>
    public bool IsConfigured => _record is not null;

    public bool IsUnlocked { get; private set; }

    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // Lock-free fast path; the check is repeated under the gate so concurrent first callers
        // load the file only once.
        if (_initialized)
            return;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
                return;

            Directory.CreateDirectory(RuntimePaths.Settings);
            if (!File.Exists(SecurityPath))
            {
                _record = null;
                _initialized = true;
                return;
            }

            await using FileStream stream = File.OpenRead(SecurityPath);
            var record = await JsonSerializer.DeserializeAsync<OwnerSecurityRecord>(
                stream,
                _json,
                cancellationToken);

            // JSON errors from DeserializeAsync also propagate and leave _initialized false, the
            // same as a record that fails validation.
            if (record is null || !IsValidRecord(record))
            {
                throw new InvalidDataException(
                    "Owner security metadata is invalid. SyriLio will not treat a damaged security record as an unconfigured password.");
            }

            _record = record;
            _initialized = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetInitialPasswordAsync(string password, CancellationToken cancellationToken = default)
    {
        ValidatePasswordOrThrow(password);
        // Initialisation runs before the gate is taken because EnsureInitializedAsync acquires the
        // same non-reentrant semaphore itself.
        await EnsureInitializedAsync(cancellationToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked under the gate so that of two concurrent first-time setups only one
            // succeeds.
            if (_record is not null)
                throw new InvalidOperationException("An Owner Master Password is already configured.");

            _record = CreateRecord(password);
            await PersistAsync(_record, cancellationToken);
            IsUnlocked = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> UnlockAsync(string password, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);
        // Reads a local copy without taking the gate; a wrong password also relocks a session that
        // was unlocked.
        OwnerSecurityRecord? record = _record;
        if (record is null)
            return false;

        bool verified = Verify(password, record);
        IsUnlocked = verified;
        return verified;
    }

    public async Task<bool> ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        ValidatePasswordOrThrow(newPassword);
        await EnsureInitializedAsync(cancellationToken);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // An unconfigured service and a wrong current password both return false; only an
            // invalid new password throws, and that happens before anything is loaded.
            if (_record is null || !Verify(currentPassword, _record))
                return false;

            _record = CreateRecord(newPassword);
            await PersistAsync(_record, cancellationToken);
            IsUnlocked = true;
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Lock() => IsUnlocked = false;

    public static string? ValidatePasswordPolicy(string? password)
    {
        // Returns null when acceptable, otherwise a message for the owner; length counts UTF-16
        // code units, so 12 through 256 inclusive pass.
        if (string.IsNullOrEmpty(password))
            return "Enter a Master Password.";
        if (password.Length < 12)
            return "Use at least 12 characters. A memorable passphrase is encouraged.";
        if (password.Length > 256)
            return "Master Passwords may contain at most 256 characters.";
        return null;
    }

    private static void ValidatePasswordOrThrow(string password)
    {
        string? error = ValidatePasswordPolicy(password);
        if (error is not null)
            throw new ArgumentException(error, nameof(password));
    }

    private static OwnerSecurityRecord CreateRecord(string password)
    {
        // A new salt per record means the same password yields a different verifier each time it
        // is set.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLength);
        byte[] verifier = ComputeVerifier(password, salt, KdfIterations);
        try
        {
            return new OwnerSecurityRecord
            {
                Schema = SchemaVersion,
                Kdf = KdfName,
                Iterations = KdfIterations,
                Salt = Convert.ToBase64String(salt),
                Verifier = Convert.ToBase64String(verifier),
                UpdatedUtc = DateTimeOffset.UtcNow
            };
        }
        finally
        {
            // The Base64 strings are already built by now, so zeroing clears only the byte
            // buffers.
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(verifier);
        }
    }

    private static bool Verify(string? password, OwnerSecurityRecord record)
    {
        if (string.IsNullOrEmpty(password) || !IsValidRecord(record))
            return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(record.Salt);
            expected = Convert.FromBase64String(record.Verifier);
        }
        catch (FormatException)
        {
            return false;
        }

        // Derives with the record's own salt and iteration count, then compares in fixed time so
        // the comparison time does not depend on where the bytes differ.
        byte[] actual = ComputeVerifier(password, salt, record.Iterations);
        try
        {
            return expected.Length == actual.Length &&
                CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(expected);
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    private static byte[] ComputeVerifier(string password, byte[] salt, int iterations)
    {
        // Two steps: PBKDF2 stretches the password into a 32-byte key, then HMAC-SHA256 of the
        // fixed context under that key becomes the stored verifier, so the derived key itself is
        // never persisted.
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            DerivedLength);

        try
        {
            using var hmac = new HMACSHA256(derived);
            return hmac.ComputeHash(VerifierContext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    private async Task PersistAsync(OwnerSecurityRecord record, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(RuntimePaths.Settings);
        // Writes a sibling temp file and moves it over the real one, so the real file is replaced
        // whole; the stream block closes first because an open handle would block the move.
        string tempPath = SecurityPath + ".tmp";
        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, record, _json, cancellationToken);
        }

        File.Move(tempPath, SecurityPath, overwrite: true);
    }

    private static bool IsValidRecord(OwnerSecurityRecord record)
    {
        // A record passes only with schema exactly 1, the exact KDF name, at least 100,000
        // iterations, a salt of at least 16 decoded bytes and a verifier of exactly 32; for
        // example a 24-byte salt with 600,000 iterations passes.
        if (record.Schema != SchemaVersion ||
            !string.Equals(record.Kdf, KdfName, StringComparison.Ordinal))
        {
            return false;
        }

        if (record.Iterations < 100_000)
            return false;
        if (string.IsNullOrWhiteSpace(record.Salt) || string.IsNullOrWhiteSpace(record.Verifier))
            return false;

        try
        {
            return Convert.FromBase64String(record.Salt).Length >= 16 &&
                Convert.FromBase64String(record.Verifier).Length == DerivedLength;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serialized with default options, so the property names as written are the JSON keys;
    /// renaming one leaves that value empty on load and makes existing files fail validation.
    /// </summary>
    private sealed class OwnerSecurityRecord
    {
        public int Schema { get; set; }
        public string Kdf { get; set; } = string.Empty;
        public int Iterations { get; set; }
        public string Salt { get; set; } = string.Empty;
        public string Verifier { get; set; } = string.Empty;
        public DateTimeOffset UpdatedUtc { get; set; }
    }
}
