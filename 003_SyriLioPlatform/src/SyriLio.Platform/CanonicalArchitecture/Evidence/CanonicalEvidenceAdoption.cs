/*
 * Copies an evidence file into a namespace-specific Accepted folder only when its SHA-256 matches
 * the digest in its identity, and returns a reference bound to a protected territory locator.
 * Adopt checks the source, hashes the bytes it read, resolves the destination, writes them once,
 * and re-hashes what landed on disk. BindAlreadyProtected only re-verifies a file already in place
 * and uses the caller's territory. Both rely on the same digest normalization and constant-time
 * comparison helpers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SyriLio.Platform.CanonicalArchitecture.Contracts;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.CanonicalArchitecture.Evidence;

/// <summary>
/// Transfers immutable, verified candidate bytes into a Director-sealed
/// territory at the precise acceptance boundary. Nothing is promoted on
/// write, capture, view, scan, report projection or Latest state alone.
/// </summary>
public static class CanonicalAcceptedEvidenceAdopter
{
    public static AcceptedEvidenceReference Adopt(EvidenceIdentity identity, string sourcePath)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Mission-accepted evidence is not retrievable by immutable identity: " + identity.EvidenceId, sourcePath);
        // The check is a case-insensitive substring match, so an id like "scan-latest-01" or a
        // path through a folder named "LatestRun" is refused before any bytes are read.
        if (ContainsLatestToken(identity.EvidenceId) || ContainsLatestToken(sourcePath))
            throw new InvalidOperationException("Latest evidence may not be adopted as mission-accepted truth: " + identity.EvidenceId);
        // The bytes are read once, and this one buffer is both hashed and written, so the copy is
        // exactly what was verified even if the source changes later.
        var sourceBytes = File.ReadAllBytes(sourcePath);
        var sourceHash = Convert.ToHexString(SHA256.HashData(sourceBytes));
        // The stored digest may carry a "SHA256:" prefix. Case is ignored in the comparison, while
        // Convert.ToHexString yields uppercase hex.
        var expected = NormalizeSha256(identity.Integrity.Digest);
        if (!FixedDigestEquals(expected, sourceHash)) throw new InvalidOperationException("Source evidence integrity does not match its immutable identity: " + identity.EvidenceId);
        // This map and the territory switch below have the same namespace keys, so an unknown
        // namespace fails here, before anything is created or written.
        var root = ResolveDestinationRoot(identity.Namespace);
        var extension = Path.GetExtension(sourcePath);
        // A source named "report" with no extension is stored as "<id>.bin".
        if (string.IsNullOrWhiteSpace(extension)) extension = ".bin";
        var destinationDirectory = Path.Combine(root, "Accepted");
        // The file name comes from the EvidenceId, not the source name. For example, "SCAN/abc"
        // with a ".json" source becomes "SCAN_abc.json", because '/' is an invalid file name
        // character.
        var destination = Path.Combine(destinationDirectory, SafeSegment(identity.EvidenceId) + extension);
        // Mission acceptance may preserve verified byte-identical truth. It
        // must never preserve an inherited alternate stream, child symlink or
        // any other hidden storage edge as though those edges were evidence.
        CanonicalEvidenceSecurityPolicy.DemandNewAcceptedEvidencePath(destination);
        Directory.CreateDirectory(destinationDirectory);
        // A file already present with the same digest is accepted as-is without rewriting, so
        // repeated adoption of identical bytes succeeds. Different bytes raise IOException
        // instead.
        if (File.Exists(destination))
        {
            var existing = Sha256File(destination);
            if (!FixedDigestEquals(expected, existing)) throw new IOException("Protected accepted-evidence identity already exists with different bytes: " + identity.EvidenceId);
        }
        else
        {
            // CreateNew makes the open fail rather than overwrite if a file appears after the
            // existence check. WriteThrough together with Flush(flushToDisk: true) pushes the
            // bytes to storage before they are re-hashed.
            using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536, FileOptions.WriteThrough))
            {
                stream.Write(sourceBytes);
                stream.Flush(flushToDisk: true);
            }
            // The file is re-read from disk instead of trusting the in-memory buffer, and a
            // mismatching copy is deleted before the throw.
            var copied = Sha256File(destination);
            if (!FixedDigestEquals(expected, copied))
            {
                try { File.Delete(destination); } catch { }
                throw new IOException("Protected accepted-evidence copy failed post-write integrity verification: " + identity.EvidenceId);
            }
        }
        var territory = identity.Namespace switch
        {
            "SCAN" => "EVIDENCE_ACCEPTANCE",
            "HARDWARE-TRUTH" => "EVIDENCE_HARDWARE_TRUTH",
            "DRIVER-TRUTH" => "EVIDENCE_DRIVER_TRUTH",
            "DDI" => "EVIDENCE_DDI",
            "ADE" or "ADE-GRAPH" => "EVIDENCE_ADE",
            "NETWORK" => "EVIDENCE_NETWORK",
            "WIE" => "EVIDENCE_WIE",
            _ => throw new InvalidOperationException("No canonical protected evidence territory is registered for namespace '" + identity.Namespace + "'."),
        };
        return new AcceptedEvidenceReference(identity, CanonicalEvidenceSecurityPolicy.BuildAcceptedEvidenceLocator(destination, territory));
    }

    /// <summary>
    /// Verify and bind bytes already written into a protected sealed territory.
    /// </summary>
    public static AcceptedEvidenceReference BindAlreadyProtected(EvidenceIdentity identity, string path, string territory)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // A null path makes File.Exists return false, so it surfaces as FileNotFoundException
        // rather than an argument exception.
        if (!File.Exists(path))
            throw new FileNotFoundException("Mission-accepted protected evidence is missing: " + identity.EvidenceId, path);
        var actual = Sha256File(path);
        var expected = NormalizeSha256(identity.Integrity.Digest);
        if (!FixedDigestEquals(expected, actual)) throw new InvalidOperationException("Protected evidence integrity does not match its immutable identity: " + identity.EvidenceId);
        return new AcceptedEvidenceReference(identity, CanonicalEvidenceSecurityPolicy.BuildAcceptedEvidenceLocator(path, territory));
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "scan" throws while "SCAN" resolves.
    /// </summary>
    private static string ResolveDestinationRoot(string evidenceNamespace) => evidenceNamespace switch
    {
        "HARDWARE-TRUTH" => RuntimePaths.EvidenceHardwareTruth,
        "DRIVER-TRUTH" => RuntimePaths.EvidenceDriverTruth,
        "DDI" => RuntimePaths.EvidenceDdi,
        "ADE" or "ADE-GRAPH" => RuntimePaths.EvidenceAde,
        "NETWORK" => RuntimePaths.EvidenceNetwork,
        "WIE" => RuntimePaths.EvidenceWie,
        "SCAN" => RuntimePaths.EvidenceAcceptance,
        _ => throw new InvalidOperationException("No canonical protected evidence root is registered for namespace '" + evidenceNamespace + "'."),
    };

    /// <summary>
    /// Null or whitespace input yields false, so only non-blank values are rejected for containing
    /// "Latest".
    /// </summary>
    private static bool ContainsLatestToken(string value) => !string.IsNullOrWhiteSpace(value) && value.Contains("Latest", StringComparison.OrdinalIgnoreCase);

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// "sha256:ABCD" becomes "ABCD" because the 7-character prefix is stripped. Null becomes empty,
    /// which FixedDigestEquals then treats as no match.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase) ? text[7..] : text;
    }

    private static bool FixedDigestEquals(string expected, string actual)
    {
        // A length mismatch or an empty expected digest returns false before the constant-time
        // compare, which needs equal-length inputs.
        if (expected.Length != actual.Length || expected.Length == 0) return false;
        var left = Encoding.ASCII.GetBytes(expected.ToUpperInvariant());
        var right = Encoding.ASCII.GetBytes(actual.ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(left, right);
    }

    private static string SafeSegment(string value)
    {
        // The value is trimmed first, so leading or trailing spaces never reach the file name.
        var text = value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) text = text.Replace(invalid, '_');
        return text;
    }
}
