/*
 * Decides what to offer the user after a repair run and which headline and status to show. For
 * builds an ordered list of NextStep items from the step results and a trend verdict, computing
 * the trend from the results alone when none is passed. A step waiting for a restart makes For
 * return a single restart item. Summarize picks a headline by fixed precedence: cancelled, failed,
 * waiting for restart, attention, repaired, recurring files, then clean.
 */
namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// One thing the user can do about what the run found, in plain sentences.
/// An Action other than None is offered as a button; nothing happens until it is pressed.
/// </summary>
public sealed record NextStep(
    string Text, NextAction Action = NextAction.None,
    string? Volume = null, RepairTool? Tool = null)
{
    /// <summary>The button label for a repair-only offer.</summary>
    public string? RepairLabel => Tool is RepairTool t ? $"Repair with {t.ToString().ToUpperInvariant()}" : null;
}

/// <summary>
/// What to offer next. Kept apart from the texts so the rule can be tested:
/// "Repair now" has to appear exactly when a repair would help.
/// </summary>
public static class NextSteps
{
    /// <summary>
    /// Offered when DISM's repair could not fix the store, when the trend has stalled, or when SFC
    /// could not repair even after a DISM repair succeeded.
    /// </summary>
    const string InPlaceRepair = "If problems remain after a restart and another try, repair Windows by reinstalling it in place. "
        + "It keeps your files and apps: download the Windows installation tool from Microsoft and choose \"Keep personal files and apps\".";

    public static IReadOnlyList<NextStep> For(IReadOnlyList<StepResult> results, TrendVerdict? trend = null)
    {
        // The default trend uses no DISM history and the Unix epoch as its time, so it rests on
        // this run's results only.
        trend ??= RepairTrend.ForRun(results, Array.Empty<DismCount>(), DateTimeOffset.UnixEpoch);
        var advice = new List<NextStep>();

        List<string> pending = results.Where(r => r.Outcome.Status == StepStatus.WaitingForRestart)
            .Select(r => r.Step.ToolName).Distinct().ToList();
        // Any step waiting for a restart ends the advice here; the distinct tool names of those
        // steps are joined with " and " in the text.
        if (pending.Count > 0)
        {
            advice.Add(new NextStep(
                $"Restart your PC to finish DISM's repairs. Afterwards, come back here"
                    + " (or let Maintenance Machine open itself) and choose Resume to run "
                    + $"{string.Join(" and ", pending)}.",
                NextAction.Restart));
            return advice;
        }

        // Adds one scheduled file-system fix per Chkdsk result that needs it, carrying that step's
        // volume for the action.
        foreach (StepResult drive in results.Where(r => r.Step.Kind == RepairStepKind.Chkdsk && r.Outcome.FileSystemNeedsFix))
            advice.Add(new NextStep(
                $"Fix the file system problems on {drive.Step.Volume} at your next restart. Windows fixes them before it starts, usually in a few minutes.",
                NextAction.ScheduleFileSystemFix, drive.Step.Volume));

        // Whether a check with this tool found damage.
        bool CheckFound(RepairStepKind kind) => results.Any(r => r.Step.Kind == kind && r.Step.Mode == RepairMode.CheckOnly
            && r.Outcome.Status == StepStatus.Attention);

        // These count only check-only steps that ended in Attention; repair-mode steps are handled
        // below.
        bool dismFound = CheckFound(RepairStepKind.Dism);
        bool sfcFound = CheckFound(RepairStepKind.Sfc);
        // Any DISM step that succeeded counts, in either mode.
        bool dismRepaired = results.Any(r => r.Step.Kind == RepairStepKind.Dism && r.Outcome.Status == StepStatus.Succeeded);
        bool dismCouldNot = results.Any(r => r.Step.Kind == RepairStepKind.Dism && r.Step.Mode == RepairMode.Repair
            && r.Outcome.Status is StepStatus.Attention && r.Outcome.CouldNotRepair);
        bool dismStalled = trend.Kind == TrendKind.Stalled;

        if (trend.Kind == TrendKind.NeedsRestart)
            advice.Add(new NextStep(
                "Restart first, then check again. Some of DISM's repairs only finish at a restart.",
                NextAction.Restart));
        // Chooses the DISM offer by precedence: stalled, then could not repair, then the default.
        // It is built here but added only in the else branch.
        NextStep dismAdvice = dismStalled
            ? new NextStep("You can still repair with DISM if you'd like to try again.", NextAction.RepairOnly, Tool: RepairTool.Dism)
            : dismCouldNot
            ? new NextStep("After restarting, repair with DISM again.", NextAction.RepairOnly, Tool: RepairTool.Dism)
            : new NextStep("Repair Windows' store of spare parts with DISM (only DISM runs), then restart and check again.", NextAction.RepairOnly, Tool: RepairTool.Dism);

        // SFC damage without a successful DISM step gives one combined DISM-then-SFC offer instead
        // of separate offers, because SFC draws its copies from the store.
        if (sfcFound && !dismRepaired)
        {
            advice.Add(new NextStep(
                "Repair with DISM, then SFC. SFC replaces damaged files with copies from Windows' store, so the store is repaired first.",
                NextAction.RunDismThenSfc));
        }
        else
        {
            if (dismFound || dismCouldNot) advice.Add(dismAdvice);
            if (sfcFound) advice.Add(new NextStep(
                "Repair the damaged system files with SFC. Windows' store checked out fine, so only SFC runs.",
                NextAction.RepairOnly, Tool: RepairTool.Sfc));
        }

        // Unlike dismCouldNot, this ignores the step's status, so a could-not-repair DISM repair
        // counts in any status.
        bool dismRepairCouldNot = results.Any(r => r.Step.Kind == RepairStepKind.Dism
            && r.Step.Mode == RepairMode.Repair && r.Outcome.CouldNotRepair);
        bool sfcCouldNot = results.Any(r => r.Step.Kind == RepairStepKind.Sfc
            && r.Step.Mode == RepairMode.Repair && r.Outcome.CouldNotRepair);
        bool dismRepairSucceeded = results.Any(r => r.Step.Kind == RepairStepKind.Dism
            && r.Step.Mode == RepairMode.Repair && !r.Outcome.CouldNotRepair
            && r.Outcome.Status is StepStatus.Succeeded
                or StepStatus.WaitingForRestart);

        // Suggests DISM then SFC only when SFC could not repair and no DISM repair either
        // succeeded or reported that it could not repair.
        if (sfcCouldNot && !dismRepairSucceeded && !dismRepairCouldNot)
            advice.Add(new NextStep("Run DISM to repair Windows' store of good files, then run SFC again.",
                NextAction.RunDismThenSfc));

        if (dismRepairCouldNot || dismStalled || (sfcCouldNot && dismRepairSucceeded))
            advice.Add(new NextStep(InPlaceRepair));

        // The second pass confirms repairs, so damage it found came back
        // straight after being repaired.
        bool cameBack = results.Any(r => r.Step.IsSecondPass
            && (r.Outcome.RepairedSomething || r.Outcome.CouldNotRepair));
        // Damage that came back outranks a worsening trend, so at most one of these two warnings
        // appears.
        if (cameBack) advice.Add(new NextStep(
            "Damage came back straight after being repaired. This can be caused by faulty memory (RAM): run Windows Memory Diagnostic from the Start menu."));
        else if (trend.Kind == TrendKind.Worsening) advice.Add(new NextStep(
            "Damage keeps growing after repairs. Check your drives in Drive health, and test the memory (RAM) with Windows Memory Diagnostic from the Start menu."));

        // A restart is added only when no Restart item exists yet, so a restart already added for
        // the NeedsRestart trend is not repeated.
        if (results.Any(r => r.Outcome.NeedsRestart)
            || advice.Any(s => s.Action == NextAction.ScheduleFileSystemFix))
        {
            if (!advice.Any(s => s.Action == NextAction.Restart))
                advice.Add(new NextStep("Restart your PC to finish. Save your work first.", NextAction.Restart));
        }

        return advice;
    }

    /// <summary>
    /// Headline and overall status for a completed run.
    /// </summary>
    public static (string Headline, StepStatus Status) Summarize(IReadOnlyList<StepResult> results)
    {
        // Cancelled outranks everything, then Failed, then a pending restart, so a cancelled run
        // with a failed step reads as stopped.
        if (results.Any(r => r.Outcome.Status == StepStatus.Cancelled))
            return ("Stopped before it finished", StepStatus.Cancelled);

        // A failed restore point does not make the run count as failed.
        if (results.Any(r => r.Outcome.Status == StepStatus.Failed && r.Step.Kind != RepairStepKind.RestorePoint))
            return ("Something went wrong", StepStatus.Failed);

        if (results.Any(r => r.Outcome.Status == StepStatus.WaitingForRestart))
            return ("Restart to finish the repair", StepStatus.WaitingForRestart);

        // Repair steps only; the restore point is left out.
        List<StepResult> repairs = results.Where(r => r.Step.Kind != RepairStepKind.RestorePoint).ToList();

        if (repairs.Any(r => r.Outcome.Status == StepStatus.Attention))
        {
            // Attention becomes "need your attention" when a step could not repair or a file
            // system needs a fix, and "were found" otherwise.
            bool needsHand = repairs.Any(r => r.Outcome.CouldNotRepair || r.Outcome.FileSystemNeedsFix);
            return (needsHand ? "Problems need your attention" : "Problems were found", StepStatus.Attention);
        }

        if (repairs.Any(r => r.Outcome.RepairedSomething))
            return ("Windows was repaired", StepStatus.Succeeded);

        // Recurring files are checked only after nothing was repaired, matching the order in
        // Verdict.
        if (repairs.Any(r => r.Outcome.RecurringFiles is { Count: > 0 }))
            return ("No new problems found", StepStatus.Succeeded);

        return ("No problems found", StepStatus.Succeeded);
    }
}
