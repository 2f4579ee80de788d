/*
 * Checks three startup-shell rules. Only the resume argument marks a resume launch.
 * ScheduledTaskRegistry builds task XML for a given exe, argument, user and trigger, and accepts
 * an existing definition only when all of these match. An ElevatedLaunchReceipt is valid only with
 * its success flag set and accepted, qualified directory evidence.
 */
using SyriLio.Platform.Runtime;
using SyriLio.Platform.Services.Launch;
using SyriLio.Platform.Services.Startup;

namespace SyriLio.Platform.Tests;

public sealed class AppShellTests
{
    private const string Exe = @"C:\Program Files\PELRALOR\SyriLio\SyriLio.Platform.exe";
    private const string User = "S-1-5-21-1000-2000-3000-1001";

    [Fact]
    public void ResumeLaunchIsRecognisedOnlyByItsArgument()
    {
        var service = new StartupResumeTaskService();

        Assert.True(service.IsStartupResumeLaunch(["--STARTUP-RESUME"]));
        Assert.False(service.IsStartupResumeLaunch([]));
        Assert.False(service.IsStartupResumeLaunch(["--configure-resume-task"]));
    }

    [Fact]
    public void TaskDefinitionsRunThisExeAtHighestPrivilegesAndOnlyTheResumeTaskAtLogon()
    {
        // The same builder makes both tasks; only the argument and the logon-trigger flag differ.
        var resume = ScheduledTaskRegistry.BuildDefinition(Exe, StartupResumeTaskService.ResumeArgument, User, logonTrigger: true);
        var launch = ScheduledTaskRegistry.BuildDefinition(Exe, string.Empty, User, logonTrigger: false);

        Assert.Contains("<LogonTrigger>", resume);
        Assert.Contains($"<UserId>{User}</UserId>", resume);
        Assert.DoesNotContain("<LogonTrigger>", launch);
        // A second start from the Launcher runs a new instance, which hands over to the running SyriLio.
        Assert.Contains("<MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy>", launch);
        // Matches compares a definition against the expected exe, argument and trigger. On a
        // mismatch, its out text reports the command found in the definition, here the Program
        // Files path rather than the one asked for.
        Assert.True(ScheduledTaskRegistry.Matches(resume, Exe, StartupResumeTaskService.ResumeArgument, logonTrigger: true, out _));
        Assert.True(ScheduledTaskRegistry.Matches(launch, Exe, string.Empty, logonTrigger: false, out _));
        Assert.False(ScheduledTaskRegistry.Matches(resume, @"C:\Other\SyriLio.Platform.exe", StartupResumeTaskService.ResumeArgument, logonTrigger: true, out var otherExe));
        Assert.Contains(@"Command=C:\Program Files\PELRALOR\SyriLio\SyriLio.Platform.exe", otherExe);
        // Lowering the run level from HighestAvailable to LeastPrivilege is enough to break the
        // match.
        Assert.False(ScheduledTaskRegistry.Matches(resume.Replace("HighestAvailable", "LeastPrivilege"), Exe, StartupResumeTaskService.ResumeArgument, logonTrigger: true, out _));
        // A definition without a logon trigger does not match when one is expected.
        Assert.False(ScheduledTaskRegistry.Matches(launch, Exe, string.Empty, logonTrigger: true, out _));
    }

    [Fact]
    public void ElevatedFirstRunIsValidOnlyWithTheTaskAndAQualifiedSkeleton()
    {
        // Only the status and the qualified flag vary; the other evidence fields are fixed filler.
        CanonicalDirectoryInitializationEvidence Evidence(CanonicalDirectoryInitializationStatus status, bool qualified) =>
            new(Guid.NewGuid(), "PASS20-CANONICAL-DIRECTORY-ACL", "1.0.0", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                status, qualified, false, false, null, null, []);

        // Valid needs all three: the first flag true, evidence accepted and qualified, and
        // evidence present at all, as the next three cases show.
        Assert.True(new ElevatedLaunchReceipt(true, "ok", Evidence(CanonicalDirectoryInitializationStatus.Accepted, true)).IsValid);
        Assert.False(new ElevatedLaunchReceipt(false, "missing", Evidence(CanonicalDirectoryInitializationStatus.Accepted, true)).IsValid);
        Assert.False(new ElevatedLaunchReceipt(true, "ok", Evidence(CanonicalDirectoryInitializationStatus.FailedRolledBack, false)).IsValid);
        Assert.False(new ElevatedLaunchReceipt(true, "ok", null).IsValid);
    }
}
