using System.Runtime.CompilerServices;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Tests;

/// <summary>
/// Points the runtime tree (LocalApplicationData, Documents) at a private temporary home before any
/// test runs. Tests that touch it share one collection so that they do not run at the same time.
/// </summary>
internal static class TestRuntimeRoot
{
    /// <summary>
    /// Runs before any test in the assembly, so every runtime path resolves under the temporary
    /// home.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // A fresh directory per test run keeps runs from sharing a tree.
        var home = Path.Combine(Path.GetTempPath(), "syrilio-tests-" + Guid.NewGuid().ToString("N"));
        // On Unix, with the XDG variables cleared, LocalApplicationData resolves to this folder
        // under HOME; it is created so that the folder exists.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", null);
    }

    public static void Reset()
    {
        // The cutover caches its accepted receipt for the process; each test starts without it.
        typeof(CanonicalTopologyCutoverCoordinator)
            .GetField("_cached", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, null);
        // Deleting the product root removes the runtime folders and the migration markers with it.
        if (Directory.Exists(RuntimePaths.ProductRoot))
            Directory.Delete(RuntimePaths.ProductRoot, recursive: true);
        // The legacy Documents vault lies outside the product root, so it is deleted separately.
        if (Directory.Exists(RuntimePaths.LegacyDocumentsVault))
            Directory.Delete(RuntimePaths.LegacyDocumentsVault, recursive: true);
    }

    /// <summary>A runtime tree as the first run leaves it: runtime folders, protected skeleton, accepted cutover.</summary>
    public static void ResetWithSkeleton()
    {
        Reset();
        // The runtime folders come first, then the protected skeleton, because EnsureAccepted
        // refuses while the skeleton is missing.
        new RuntimeDirectoryInitializer().Initialize();
        foreach (var directory in RuntimePaths.CanonicalProtectedDirectories)
            Directory.CreateDirectory(directory);
        CanonicalTopologyCutoverCoordinator.EnsureAccepted();
    }
}

internal static class TestContinuity
{
    /// <summary>A fresh runtime tree with an admitted, writable operational state.</summary>
    public static async Task<SyriLio.Platform.Evbedex.Continuity.EvbedexOperationalStateStore> FreshStoreAsync()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var store = new SyriLio.Platform.Evbedex.Continuity.EvbedexOperationalStateStore();
        await store.InitializeAsync();
        // Continuity is accepted after initialization; only then is the state admitted and
        // writable.
        await store.AcceptFreshContinuityAsync();
        return store;
    }

    /// <summary>An active provisioning mission joined to the mission engine, as the Scan stage starts it, and running.</summary>
    public static async Task<(SyriLio.Platform.Evbedex.Continuity.EvbedexOperationalStateStore Store, SyriLio.Platform.Engines.Mission.EvbedexMissionEngine Engine)> RunningMissionAsync()
    {
        var store = await FreshStoreAsync();
        await store.EnsureMissionAsync("Windows11InPlaceProvisioning", "Windows 10", "Windows 11");
        var engine = new SyriLio.Platform.Engines.Mission.EvbedexMissionEngine();
        // The store's mission must exist first, since its ActiveMissionId is the mission the
        // engine joins.
        await engine.InitializeAsync(store.State.BootCount);
        await engine.EnsureMissionAsync("ProvisioningManager", "Windows10ToWindows11InPlaceUpgrade", "1.0", store.State.ActiveMissionId);
        await engine.ResumeAsync();
        return (store, engine);
    }
}

/// <summary>
/// The name must match the Collection attribute strings exactly, or those tests stop being
/// serialized.
/// </summary>
[CollectionDefinition("Runtime tree")]
public sealed class RuntimeTreeCollection;

public sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        // Evaluated when the attribute is constructed; setting Skip makes the test runner skip the
        // test instead of failing it.
        if (!OperatingSystem.IsWindows())
            Skip = "Needs Windows security identifiers.";
    }
}
