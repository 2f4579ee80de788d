/*
 * Composes every runtime directory from the product folder under LocalApplicationData using
 * RuntimeConstants names. The layout has three groups: the owner vault under the EVBEDEX root,
 * other runtime data directly under the EVBEDEX root, and the protected tree under
 * ProductRoot\Protected. Migration markers sit in the EVBEDEX root, and the Documents vault is the
 * only path outside ProductRoot. RequiredDirectories joins the owner directories with the runtime
 * snapshot, settings, session and SYSTORY folders. It leaves out the protected tree and the
 * Documents vault. Because each list is rebuilt on enumeration, it reflects the current folder
 * settings.
 */
namespace SyriLio.Platform.Runtime;

/// <summary>
/// The one map of SyriLio's runtime directories. The runtime tree (EVBEDEX) holds the owner vault
/// and the session, settings and report folders; the protected tree holds the canonical
/// territories of <see cref="CanonicalTerritoryRegistry"/>. The two canonical boundaries (protected
/// root and owner vault) never overlap. Paths are resolved on each read.
/// </summary>
public static class RuntimePaths
{
    /// <summary>
    /// Root of every other path except the Documents vault; it resolves per user through
    /// LocalApplicationData.
    /// </summary>
    public static string ProductRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeConstants.ProductFolderName);

    /// <summary>
    /// Parent of both the owner vault and the runtime data outside it.
    /// </summary>
    public static string EvbedexRoot => Path.Combine(ProductRoot, RuntimeConstants.EvbedexFolderName);

    // Where older builds kept their data; imported once by RuntimeDirectoryInitializer.
    public static string LegacyGenesisRoot => Path.Combine(ProductRoot, RuntimeConstants.LegacyGenesisFolderName);
    /// <summary>
    /// Both import markers are files inside the EVBEDEX root, not directories, so they are not in
    /// any directory list.
    /// </summary>
    public static string GenesisMigrationMarker => Path.Combine(EvbedexRoot, RuntimeConstants.GenesisMigrationMarkerFileName);
    /// <summary>
    /// The only path outside ProductRoot; it lies under the user's Documents folder.
    /// </summary>
    public static string LegacyDocumentsVault => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        RuntimeConstants.ProductFolderName,
        RuntimeConstants.VaultFolderName);
    public static string LegacyImportMarker => Path.Combine(EvbedexRoot, RuntimeConstants.LegacyImportMarkerFileName);

    // Owner vault: owner-visible payloads, media, reports and exports.
    public static string Vault => Path.Combine(EvbedexRoot, RuntimeConstants.VaultFolderName);
    /// <summary>
    /// The same path as Vault, exposed under the owner-boundary name used by
    /// CanonicalOwnerDirectories.
    /// </summary>
    public static string OwnerVault => Vault;
    public static string Downloads => Path.Combine(Vault, RuntimeConstants.DownloadsFolderName);
    public static string DriverVault => Path.Combine(Vault, RuntimeConstants.DriverVaultFolderName);
    public static string IsoLibrary => Path.Combine(Vault, RuntimeConstants.IsoLibraryFolderName);
    public static string Recovery => Path.Combine(Vault, RuntimeConstants.RecoveryFolderName);
    public static string Archives => Path.Combine(Vault, RuntimeConstants.ArchivesFolderName);
    public static string Reports => Path.Combine(Vault, RuntimeConstants.ReportsFolderName);
    /// <summary>
    /// All four report folders nest inside Reports, so they lie inside the owner vault.
    /// </summary>
    public static string HardwareTruthReports => Path.Combine(Reports, RuntimeConstants.HardwareTruthReportsFolderName);
    public static string InstrumentationDiscoveryReports => Path.Combine(Reports, RuntimeConstants.InstrumentationDiscoveryReportsFolderName);
    public static string DriverTruthReports => Path.Combine(Reports, RuntimeConstants.DriverTruthReportsFolderName);
    public static string DdiReports => Path.Combine(Reports, RuntimeConstants.DdiReportsFolderName);

    // Runtime tree outside the owner vault.
    private static string SystemData => Path.Combine(EvbedexRoot, RuntimeConstants.SystemDataFolderName);
    public static string Snapshots => Path.Combine(SystemData, RuntimeConstants.SnapshotsFolderName);
    /// <summary>
    /// These snapshot folders reuse the report folder names but sit under SystemData, so each name
    /// appears twice with different parents.
    /// </summary>
    public static string HardwareTruthSnapshots => Path.Combine(SystemData, RuntimeConstants.HardwareTruthReportsFolderName);
    public static string DriverTruthSnapshots => Path.Combine(SystemData, RuntimeConstants.DriverTruthReportsFolderName);
    public static string DdiSnapshots => Path.Combine(SystemData, RuntimeConstants.DdiReportsFolderName);
    public static string Settings => Path.Combine(EvbedexRoot, RuntimeConstants.SettingsFolderName);
    /// <summary>
    /// SessionManager stores owner-session.json in this folder.
    /// </summary>
    public static string Session => Path.Combine(EvbedexRoot, RuntimeConstants.SessionFolderName);
    /// <summary>
    /// Shares its folder name with ProtectedSystory but sits under the EVBEDEX root instead of the
    /// protected tree.
    /// </summary>
    public static string Systory => Path.Combine(EvbedexRoot, RuntimeConstants.SystoryFolderName);

    // Protected tree: the canonical territories.
    public static string ProtectedRoot => Path.Combine(ProductRoot, "Protected");
    /// <summary>
    /// Protected subfolder names are fixed literals here rather than RuntimeConstants values.
    /// </summary>
    public static string State => Path.Combine(ProtectedRoot, "State");
    public static string StateContinuity => Path.Combine(State, "Continuity");
    public static string StateMissions => Path.Combine(State, "Missions");
    public static string Evidence => Path.Combine(ProtectedRoot, "Evidence");
    public static string EvidenceAcceptance => Path.Combine(Evidence, "Acceptance");
    public static string EvidenceAde => Path.Combine(Evidence, "ADE");
    public static string EvidenceDdi => Path.Combine(Evidence, "DDI");
    public static string EvidenceDriverTruth => Path.Combine(Evidence, "DriverTruth");
    public static string EvidenceHardwareTruth => Path.Combine(Evidence, "HardwareTruth");
    public static string EvidenceNetwork => Path.Combine(Evidence, "Network");
    /// <summary>
    /// The window identity ledger window-identity.jsonl is written here.
    /// </summary>
    public static string EvidenceWie => Path.Combine(Evidence, "WIE");
    /// <summary>
    /// The engineering event SYSTORY ledger engineering-events.jsonl is appended here.
    /// </summary>
    public static string ProtectedSystory => Path.Combine(ProtectedRoot, RuntimeConstants.SystoryFolderName);
    public static string Sensory => Path.Combine(ProtectedRoot, "Sensory");
    public static string SensoryOperational => Path.Combine(Sensory, "Operational");
    public static string Forensics => Path.Combine(ProtectedRoot, "Forensics");
    public static string ForensicsReset => Path.Combine(Forensics, "Reset");
    public static string CanonicalRuntime => Path.Combine(ProtectedRoot, "Runtime");
    /// <summary>
    /// Uses the shared logs folder name under the protected root.
    /// </summary>
    public static string ProtectedLogs => Path.Combine(ProtectedRoot, RuntimeConstants.LogsFolderName);
    public static string Construct => Path.Combine(ProtectedRoot, "Construct");
    /// <summary>
    /// Last protected territory; the protected directory list ends with it.
    /// </summary>
    public static string Migration => Path.Combine(ProtectedRoot, "Migration");

    /// <summary>The runtime tree that every start creates (the protected tree is made by the elevated first run).</summary>
    public static IEnumerable<string> RequiredDirectories =>
        CanonicalOwnerDirectories.Concat(
        [
            Snapshots, HardwareTruthSnapshots, DriverTruthSnapshots, DdiSnapshots,
            Settings, Session, Systory
        ]);

    /// <summary>The protected boundary, its root first.</summary>
    public static IEnumerable<string> CanonicalProtectedDirectories =>
    [
        ProtectedRoot,
        State, StateContinuity, StateMissions,
        Evidence, EvidenceAcceptance, EvidenceAde, EvidenceDdi, EvidenceDriverTruth, EvidenceHardwareTruth, EvidenceNetwork, EvidenceWie,
        ProtectedSystory,
        Sensory, SensoryOperational,
        Forensics, ForensicsReset,
        CanonicalRuntime, ProtectedLogs, Construct, Migration
    ];

    /// <summary>The owner boundary, its root first.</summary>
    public static IEnumerable<string> CanonicalOwnerDirectories =>
    [
        OwnerVault,
        Downloads, DriverVault, IsoLibrary, Recovery, Archives,
        Reports, HardwareTruthReports, InstrumentationDiscoveryReports, DriverTruthReports, DdiReports
    ];
}
