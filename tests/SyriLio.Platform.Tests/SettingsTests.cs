using SyriLio.Platform.Evbedex.OwnerSecurity;
using SyriLio.Platform.Evbedex.Settings;

namespace SyriLio.Platform.Tests;

/// <summary>
/// Shares the runtime tree collection, because the password and the profile are stored in that
/// tree.
/// </summary>
[Collection("Runtime tree")]
public sealed class SettingsTests
{
    [Fact]
    public async Task MasterPasswordIsSetUnlockedLockedAndChangedUnderItsPolicy()
    {
        // Security storage needs the protected skeleton and an accepted cutover.
        TestRuntimeRoot.ResetWithSkeleton();
        var security = new OwnerSecurityService();

        // The policy allows 12 to 256 characters inclusive; null means the password is acceptable.
        Assert.Contains("at least 12", OwnerSecurityService.ValidatePasswordPolicy("short"));
        Assert.Contains("at most 256", OwnerSecurityService.ValidatePasswordPolicy(new string('x', 257)));
        Assert.Null(OwnerSecurityService.ValidatePasswordPolicy(new string('x', 12)));
        await Assert.ThrowsAsync<ArgumentException>(() => security.SetInitialPasswordAsync("short"));

        await security.SetInitialPasswordAsync("correct horse battery");
        security.Lock();
        // A new instance created after Lock must read the persisted password: configured, but
        // locked.
        var restarted = new OwnerSecurityService();
        await restarted.EnsureInitializedAsync();

        Assert.True(restarted.IsConfigured);
        Assert.False(restarted.IsUnlocked);
        Assert.False(await restarted.UnlockAsync("wrong horse battery"));
        Assert.False(restarted.IsUnlocked);
        Assert.True(await restarted.UnlockAsync("correct horse battery"));
        Assert.True(restarted.IsUnlocked);
        restarted.Lock();
        Assert.False(restarted.IsUnlocked);
        // Changing the password needs the current one, even while locked.
        Assert.False(await restarted.ChangePasswordAsync("wrong horse battery", "a brand new passphrase"));
        Assert.True(await restarted.ChangePasswordAsync("correct horse battery", "a brand new passphrase"));
        Assert.True(await restarted.UnlockAsync("a brand new passphrase"));
        // After the change the old password no longer unlocks.
        Assert.False(await restarted.UnlockAsync("correct horse battery"));
    }

    [Fact]
    public async Task CommunityProfileIsSavedAndLoaded()
    {
        TestRuntimeRoot.ResetWithSkeleton();
        var store = new CommunityProfileStore();

        await store.SaveAsync(new CommunityProfileSettings { MachineName = "Desk 9", ScreenName = "Ada", MachineType = "desktop", ApproximateSystemYear = 2021, IsCustomBuilt = true });
        var loaded = await new CommunityProfileStore().LoadAsync();

        Assert.Equal("Desk 9", loaded.MachineName);
        Assert.Equal("Ada", loaded.ScreenName);
        Assert.Equal(2021, loaded.ApproximateSystemYear);
        Assert.True(loaded.IsCustomBuilt);
    }
}
