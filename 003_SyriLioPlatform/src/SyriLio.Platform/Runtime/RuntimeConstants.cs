/*
 * Central folder and marker-file names for the runtime layout, all compile-time constants that are
 * copied into consuming assemblies. Several names contain spaces, such as Driver Vault, ISO
 * Library and Hardware Truth, so paths built from them need quoting when passed on a command line.
 */
namespace SyriLio.Platform.Runtime;

public static class RuntimeConstants
{
    public const string ProductFolderName = "SyriLio";
    public const string EvbedexFolderName = "EVBEDEX";
    public const string LegacyGenesisFolderName = "Genesis";
    public const string VaultFolderName = "Vault";
    public const string DownloadsFolderName = "Downloads";
    public const string DriverVaultFolderName = "Driver Vault";
    public const string IsoLibraryFolderName = "ISO Library";
    public const string RecoveryFolderName = "Recovery";
    public const string ReportsFolderName = "Reports";
    public const string HardwareTruthReportsFolderName = "Hardware Truth";
    public const string InstrumentationDiscoveryReportsFolderName = "Instrumentation Discovery";
    public const string DriverTruthReportsFolderName = "Driver Truth";
    public const string DdiReportsFolderName = "Driver Dependency Intelligence";
    public const string SystemDataFolderName = "System Data";
    public const string SnapshotsFolderName = "Snapshots";
    public const string ArchivesFolderName = "Archives";
    public const string LogsFolderName = "Logs";
    public const string SystoryFolderName = "SYSTORY";
    public const string SessionFolderName = "Session";
    public const string CacheFolderName = "Cache";
    public const string SettingsFolderName = "Settings";
    public const string TempFolderName = "Temp";
    /// <summary>
    /// Both marker names start with a dot. Windows does not hide such files by that alone, unlike
    /// Unix conventions.
    /// </summary>
    public const string LegacyImportMarkerFileName = ".legacy-vault-imported";
    public const string GenesisMigrationMarkerFileName = ".genesis-runtime-migrated";
}
