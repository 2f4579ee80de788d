/*
 * Creates the runtime directory tree and imports legacy files into it, then returns a summary of
 * what it found and copied. Each of the two imports runs only while its marker file is absent. The
 * marker is written only after the copy finishes, so a copy that throws leaves no marker and the
 * import is retried on the next call. Because copying skips files that already exist, a retry adds
 * only the remaining files. A write probe runs between the two imports, and a failed probe stops
 * Initialize before the vault import.
 */
using System.IO;
using System.Text;

namespace SyriLio.Platform.Runtime;


public sealed class RuntimeDirectoryInitializer
{
    public RuntimeInitializationResult Initialize()
    {
        Directory.CreateDirectory(RuntimePaths.ProductRoot);

        Directory.CreateDirectory(RuntimePaths.EvbedexRoot);

        int importedFiles = 0;

        bool legacyExists = Directory.Exists(RuntimePaths.LegacyGenesisRoot);
        bool migrationPerformed = false;

        if (legacyExists && !File.Exists(RuntimePaths.GenesisMigrationMarker))
        {
            importedFiles += CopyMissingFiles(
                RuntimePaths.LegacyGenesisRoot,
                RuntimePaths.EvbedexRoot);

            WriteMigrationMarker(
                RuntimePaths.GenesisMigrationMarker,
                RuntimePaths.LegacyGenesisRoot,
                RuntimePaths.EvbedexRoot,
                importedFiles,
                "GenesisRuntime");
            migrationPerformed = true;
        }

        foreach (string directory in RuntimePaths.RequiredDirectories)
            Directory.CreateDirectory(directory);

        VerifyWriteAccess(RuntimePaths.EvbedexRoot);

        bool legacyDocumentsVaultExists = Directory.Exists(RuntimePaths.LegacyDocumentsVault);
        bool vaultImportPerformed = false;

        if (legacyDocumentsVaultExists && !File.Exists(RuntimePaths.LegacyImportMarker))
        {
            int vaultImported = CopyMissingFiles(
                RuntimePaths.LegacyDocumentsVault,
                RuntimePaths.Vault);

            // The total adds both imports, for example 3 genesis files plus 2 vault files gives 5.
            importedFiles += vaultImported;

            WriteMigrationMarker(
                RuntimePaths.LegacyImportMarker,
                RuntimePaths.LegacyDocumentsVault,
                RuntimePaths.Vault,
                vaultImported,
                "LegacyDocumentsVault");

            vaultImportPerformed = true;
        }

        // LegacyDetected is true whenever either legacy source exists, even if its marker is
        // already present and nothing was copied. MigrationPerformed is true only when an import
        // ran during this call.
        return new RuntimeInitializationResult(
            RuntimePaths.EvbedexRoot,
            legacyExists || legacyDocumentsVaultExists,
            migrationPerformed || vaultImportPerformed,
            importedFiles);
    }

    private static void VerifyWriteAccess(string directory)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each probe gets a unique file
        // name.
        string probe = Path.Combine(
            directory,
            $".runtime-write-probe-{Guid.NewGuid():N}.tmp");

        try
        {
            File.WriteAllText(
                probe,
                "EVBEDEX runtime write verification.");
        }
        finally
        {
            // The probe is removed even when the write fails. The write's exception still
            // propagates to the caller.
            if (File.Exists(probe))
                File.Delete(probe);
        }
    }

    private static int CopyMissingFiles(
        string sourceRoot,
        string destinationRoot)
    {
        int imported = 0;

        // The first pass copies the whole folder structure, including empty folders, which the
        // file pass alone would not create.
        foreach (string sourceDir in Directory.EnumerateDirectories(
                     sourceRoot,
                     "*",
                     SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceRoot, sourceDir);
            string destinationDir = Path.Combine(destinationRoot, relative);
            Directory.CreateDirectory(destinationDir);
        }

        foreach (string sourceFile in Directory.EnumerateFiles(
                     sourceRoot,
                     "*",
                     SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceRoot, sourceFile);
            string destinationFile = Path.Combine(destinationRoot, relative);

            string? destinationDir = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);

            // An existing destination file is kept as it is and is not counted, so the result
            // counts only newly copied files.
            if (File.Exists(destinationFile))
                continue;

            File.Copy(
                sourceFile,
                destinationFile,
                overwrite: false);

            imported++;
        }

        return imported;
    }

    private static void WriteMigrationMarker(
        string markerPath,
        string source,
        string destination,
        int importedFileCount,
        string migrationKind)
    {
        // The marker is plain Key=Value lines, one per line. It records the source as preserved,
        // since files are copied and never moved.
        string content =
            $"MigrationKind={migrationKind}{Environment.NewLine}" +
            $"ImportedUtc={DateTime.UtcNow:O}{Environment.NewLine}" +
            $"Source={source}{Environment.NewLine}" +
            $"Destination={destination}{Environment.NewLine}" +
            $"ImportedFiles={importedFileCount}{Environment.NewLine}" +
            "SourcePreserved=True";

        // The UTF8Encoding(false) constructor writes the marker without a byte order mark.
        File.WriteAllText(
            markerPath,
            content,
            new UTF8Encoding(false));
    }

}

public sealed record RuntimeInitializationResult(
    string RuntimeRoot,
    bool LegacyDetected,
    bool MigrationPerformed,
    int ImportedFileCount);
