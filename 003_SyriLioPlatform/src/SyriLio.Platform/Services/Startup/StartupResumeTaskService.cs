using SyriLio.Platform.Services.Launch;

namespace SyriLio.Platform.Services.Startup;

/// <summary>
/// The logon task that starts SyriLio again after a Windows restart during the mission. The launch it
/// makes carries <see cref="ResumeArgument"/>, which marks it as a startup resume.
/// </summary>
public sealed class StartupResumeTaskService
{
    public const string TaskName = "PELRALOR-SyriLio-Resume";
    public const string ResumeArgument = "--startup-resume";

    /// <summary>
    /// Matching ignores case, and the argument may appear at any position.
    /// </summary>
    public bool IsStartupResumeLaunch(IEnumerable<string> args) =>
        args.Any(argument => string.Equals(argument, ResumeArgument, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns true only when a task exists and matches this executable. The detail is set on every
    /// path.
    /// </summary>
    public bool EnsureRegistered(out string detail)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            detail = "The SyriLio executable path could not be resolved.";
            return false;
        }

        try
        {
            // A task that already matches is left untouched. Registration happens only when the
            // task is missing or differs.
            if (VerifyRegistered(exePath, out detail))
                return true;

            // Built for the current user's SID with a logon trigger, launching this executable
            // with ResumeArgument.
            var definition = ScheduledTaskRegistry.BuildDefinition(exePath, ResumeArgument, ScheduledTaskRegistry.CurrentUserSid(), logonTrigger: true);
            if (!ScheduledTaskRegistry.Register(TaskName, definition, out var registration))
            {
                detail = "The startup resume task could not be registered. " + registration;
                return false;
            }

            // A successful Register is not taken on trust. The stored task is read back and
            // compared, so the detail describes what Windows actually holds.
            return VerifyRegistered(exePath, out detail);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException or PlatformNotSupportedException)
        {
            // Covers failures while building or registering the task. Read failures are caught
            // inside VerifyRegistered itself.
            detail = "The startup resume task could not be registered. " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Accepts a null path, so Environment.ProcessPath can be passed in directly.
    /// </summary>
    public bool VerifyRegistered(string? exePath, out string detail)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            detail = "The SyriLio executable path could not be resolved.";
            return false;
        }

        try
        {
            var definition = ScheduledTaskRegistry.Query(TaskName);
            if (definition is null)
            {
                detail = "The startup resume task is not registered.";
                return false;
            }

            // Matches sets the detail on both outcomes.
            return ScheduledTaskRegistry.Matches(definition, exePath, ResumeArgument, logonTrigger: true, out detail);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or System.Xml.XmlException)
        {
            detail = "The startup resume task could not be read. " + exception.Message;
            return false;
        }
    }
}
