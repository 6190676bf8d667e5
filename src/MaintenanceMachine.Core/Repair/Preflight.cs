/*
 * Turns a snapshot of the machine's state and a planned list of repair steps into the warnings and
 * notes shown before repairs run. Evaluate first derives three flags from the plan. It then tests
 * each environment value against those flags and appends one issue per condition it finds; nothing
 * is blocked. Apart from System Restore, a null environment value means the check couldn't be made
 * and raises no issue. Issues come out in a fixed order: drive, restart, space, battery, internet,
 * restore point.
 */
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.Formatting;

namespace MaintenanceMachine.Core.Repair;

public sealed record RepairEnvironment(
    IReadOnlyList<string> PendingRestartReasons,
    long? FreeBytesOnSystemDrive,
    bool? OnBattery,
    bool? HasInternet,
    DriveVerdict? SystemDriveVerdict,
    /// <summary>
    /// Null when it couldn't be checked. Restore points are a best-effort
    /// protection, so when it's off the repairs say so instead of promising
    /// a point they can't make.
    /// </summary>
    bool? SystemRestoreOn = null);

/// <summary>
/// Id is the issue's key; "restore-point" is shared by the on and the unknown System Restore cases,
/// which differ only in title and text.
/// </summary>
public sealed record PreflightIssue(
    string Id,
    IssueSeverity Severity,
    string Title,
    string Explanation);

/// <summary>
/// Things worth knowing before repairs that rewrite Windows itself:
/// a failing drive, a pending restart, low space, battery, no
/// internet. Nothing here stops anything; the person decides.
/// </summary>
public static class Preflight
{
    /// <summary>
    /// 5 GiB, that is 5,368,709,120 bytes; the check uses a strict less-than, so exactly this much
    /// free raises no low-space warning.
    /// </summary>
    public const long MinimumFreeBytes = 5L * 1024 * 1024 * 1024;

    public static IReadOnlyList<PreflightIssue> Evaluate(
        RepairEnvironment env, IReadOnlyList<RepairStep> plan)
    {
        var issues = new List<PreflightIssue>();
        // The three flags differ: rewritesWindows needs DISM or SFC in Repair mode, runsDismOrSfc
        // takes either tool in any mode, and usesWindowsUpdate needs DISM in Repair mode. For
        // example, a plan holding only an SFC repair sets the first two but not the third, so
        // neither the space nor the internet check runs.
        var rewritesWindows = plan.Any(s => s.Mode == RepairMode.Repair
            && s.Kind is RepairStepKind.Dism or RepairStepKind.Sfc);
        var runsDismOrSfc = plan.Any(s => s.Kind is RepairStepKind.Dism or RepairStepKind.Sfc);
        var usesWindowsUpdate = plan.Any(s => s.Kind == RepairStepKind.Dism && s.Mode == RepairMode.Repair);

        // Raised whatever the plan holds, even an empty one; a null verdict raises nothing.
        if (env.SystemDriveVerdict == DriveVerdict.ActNow)
            issues.Add(new PreflightIssue("failing-drive", IssueSeverity.Warning,
                "Your Windows drive is reporting problems",
                "Drive Health says this drive needs attention now. Repairs read and write a lot of data, "
                + "which can make a failing drive worse. Back up your important files first, then continue "
                + "if you still want to repair Windows."));

        // A pending restart often makes DISM and SFC report failure.
        if (runsDismOrSfc && env.PendingRestartReasons.Count > 0)
            issues.Add(new PreflightIssue("pending-restart", IssueSeverity.Warning,
                "Windows is waiting for a restart",
                $"Windows has finished installing something and needs a restart to complete it "
                + $"({string.Join("; ", env.PendingRestartReasons)}). DISM and SFC often fail until that "
                + $"restart happens. Restart first, then run this again."));

        // Only a DISM repair is checked for space; SFC alone is not.
        if (usesWindowsUpdate && env.FreeBytesOnSystemDrive is { } free && free < MinimumFreeBytes)
            issues.Add(new PreflightIssue("low-space", IssueSeverity.Warning,
                "Low free space on the Windows drive",
                $"Only {ByteSize.Format(free)} is free. DISM can need several GB while repairing and may fail "
                + $"partway. Free up space (for example with Junk cleanup) first."));

        // Needs two or more steps, so a single step run on battery gets no warning; a null battery
        // state also gets none.
        if (env.OnBattery == true && plan.Count > 1)
            issues.Add(new PreflightIssue("on-battery", IssueSeverity.Warning,
                "Your laptop is running on battery",
                "This can take 30 minutes or more and shouldn't be interrupted. Plug in your charger before you start."));

        // Only an explicit false counts; an unknown connection state stays silent.
        if (usesWindowsUpdate && env.HasInternet == false)
            issues.Add(new PreflightIssue("no-internet", IssueSeverity.Warning,
                "No internet connection",
                "DISM downloads good copies of damaged Windows files from Windows Update. "
                + "Without internet it can find problems but usually can't fix them. Connect to the internet for the best result."));

        // The switch on the nullable flag sends null to the discard arm, which promises only an
        // attempt at a restore point.
        if (rewritesWindows)
            issues.Add(env.SystemRestoreOn switch
            {
                true => new PreflightIssue("restore-point", IssueSeverity.Note,
                    "A restore point is created first",
                    "If anything goes wrong you can undo the changes from System Restore."),
                false => new PreflightIssue("restore-point-off", IssueSeverity.Note,
                    "No restore point can be made: System Restore is turned off",
                    "So these repairs can't be undone with System Restore. DISM and SFC only replace damaged "
                    + "Windows files with good copies from Microsoft. To turn System Restore on, search the "
                    + "Start menu for \"Create a restore point\"."),
                _ => new PreflightIssue("restore-point", IssueSeverity.Note,
                    "A restore point is tried first",
                    "Whether System Restore is turned on couldn't be checked. If Windows makes a restore point, "
                    + "you can undo the changes from System Restore; the results say if it didn't."),
            });

        // May be empty; every issue is a Warning except the restore-point note.
        return issues;
    }
}
