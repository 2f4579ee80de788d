using System.Security.Principal;
using SyriLio.Platform.Runtime;

namespace SyriLio.Platform.Services.Launch;

public sealed record ElevatedLaunchReceipt(
    bool TaskVerified,
    string TaskDetail,
    CanonicalDirectoryInitializationEvidence? Skeleton)
{
    public bool IsValid =>
        TaskVerified &&
        Skeleton is { Status: CanonicalDirectoryInitializationStatus.Accepted, SecurityQualified: true };
}

/// <summary>
/// The elevated first run (--configure-elevated-launch): registers the on-demand task
/// PELRALOR-SyriLio-Launch that the Launcher runs, so later starts need no UAC prompt, and makes (or
/// qualifies) the canonical protected skeleton, whose ACLs need administrator rights.
/// </summary>
public static class ElevatedLaunchTaskBroker
{
    public const string TaskName = "PELRALOR-SyriLio-Launch";

    public static Task<ElevatedLaunchReceipt> InstallAndVerifyAsync(string exePath) => Task.Run(() =>
    {
        var userSid = ScheduledTaskRegistry.CurrentUserSid();
        ScheduledTaskRegistry.Register(TaskName, ScheduledTaskRegistry.BuildDefinition(exePath, string.Empty, userSid, logonTrigger: false), out _);
        return Verify(exePath, EstablishSkeleton(userSid));
    });

    public static Task<ElevatedLaunchReceipt> VerifyAsync(string exePath) => Task.Run(() =>
        Verify(exePath, QualifySkeleton(ScheduledTaskRegistry.CurrentUserSid())));

    private static ElevatedLaunchReceipt Verify(string exePath, CanonicalDirectoryInitializationEvidence skeleton)
    {
        var definition = ScheduledTaskRegistry.Query(TaskName);
        var detail = "Task is not registered.";
        var verified = definition is not null &&
                       ScheduledTaskRegistry.Matches(definition, exePath, string.Empty, logonTrigger: false, out detail);
        return new ElevatedLaunchReceipt(verified, detail, skeleton);
    }

    private static CanonicalDirectoryInitializationEvidence EstablishSkeleton(string userSid)
    {
        var plan = Plan(userSid);
        var initializer = new CanonicalDirectoryInitializer(new SystemCanonicalDirectoryFileSystem(), new WindowsCanonicalDirectoryAclService());
        return Directory.Exists(RuntimePaths.ProtectedRoot)
            ? initializer.QualifyExistingSkeleton(plan)
            : initializer.InitializeEmptySkeleton(plan);
    }

    private static CanonicalDirectoryInitializationEvidence QualifySkeleton(string userSid) =>
        new CanonicalDirectoryInitializer(new SystemCanonicalDirectoryFileSystem(), new WindowsCanonicalDirectoryAclService())
            .QualifyExistingSkeleton(Plan(userSid));

    private static CanonicalDirectorySecurityPlan Plan(string userSid)
    {
        var user = new SecurityIdentifier(userSid);
        return CanonicalDirectorySecurityPlan.Create(new CanonicalAclIdentitySet(user, user));
    }
}
