using System.Diagnostics;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// Reopens Maintenance Machine when the person signs in after the restart a repair paused for.
/// A task in Windows' Task Scheduler does it, run with the highest rights, because a program that
/// needs administrator rights isn't started from the sign-in list.
/// </summary>
/// <remarks>Both calls throw when Task Scheduler refuses (the page logs it); resuming then starts
/// from the repair page instead.</remarks>
public sealed class ResumeAtSignIn : IResumeAtSignIn
{
    /// <summary>What the task starts the program with, so it opens on the paused repair.</summary>
    public const string Argument = "--resume-repair";

    /// <summary>
    /// The backslash files the task inside its own Task Scheduler folder.
    /// </summary>
    private const string TaskName = @"Maintenance Machine\Resume Windows repair";

    public void Schedule()
    {
        var program = Environment.ProcessPath ?? throw new InvalidOperationException("The program's own path isn't known.");
        // The task runs as the person signed in now; /IT runs it only in their interactive
        // session, and /RL HIGHEST gives it full rights.
        var user = Environment.UserDomainName + @"\" + Environment.UserName;
        // /F replaces a task of the same name, so scheduling twice doesn't fail. The quotes around
        // the path keep a path with spaces as one command.
        Run("/Create", "/TN", TaskName, "/TR", $"\"{program}\" {Argument}", "/SC", "ONLOGON",
            "/RU", user, "/IT", "/RL", "HIGHEST", "/F");
    }

    /// <summary>Nothing to take away counts as done.</summary>
    public void Cancel()
    {
        // A missing task makes /Query exit non-zero, which means there is nothing to delete and is
        // not an error.
        if (Run(false, "/Query", "/TN", TaskName) == 0)
        {
            Run("/Delete", "/TN", TaskName, "/F");
        }
    }

    private static void Run(params string[] arguments) => Run(true, arguments);

    private static int Run(bool mustSucceed, params string[] arguments)
    {
        var start = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in arguments)
        {
            // ArgumentList quotes each entry itself, so the /TR value with its inner quotes still
            // arrives as one argument.
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // Standard output is read and thrown away; standard error is kept for the message below.
        process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        // ExitCode can only be read once the process has ended.
        process.WaitForExit();
        if (mustSucceed && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Task Scheduler refused ({process.ExitCode}): {error.Trim()}");
        }

        return process.ExitCode;
    }
}
