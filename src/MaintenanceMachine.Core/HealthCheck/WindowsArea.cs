/*
 * Reports whether Windows system files are damaged and whether Windows is waiting on a restart, in
 * one of two modes. A deep check runs the full check-only repair sequence through the runner,
 * saves it as the last run and builds a row per step. A quick check only reads the restart signal,
 * the paused-repair store, the last saved run and a trend built from the runner's DISM counts.
 * ApplyAsync runs the same sequence in repair mode, then saves the last run and any paused repair.
 * What the deep check and ApplyAsync save is what later quick checks read back.
 */
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The Windows-files area: are Windows' own files damaged and is Windows waiting on a restart.
/// </summary>
public sealed class WindowsArea : IHealthArea
{
    private readonly RepairRunner _runner;
    private readonly ILastRepairStore _lastRun;
    private readonly IPendingRepairStore _pending;
    private readonly IRestartSignal _restartSignal;
    private readonly TimeProvider _time;

    /// <summary>
    /// Used by the deep check's CouldNotCheck result. ApplyAsync writes the same sentence inline
    /// after "Not run: ".
    /// </summary>
    private const string AnotherRunText = "another Windows repair is already running. Only one can run at a time; check again when it has finished.";

    public WindowsArea(RepairRunner runner, ILastRepairStore lastRun, IPendingRepairStore pending, IRestartSignal restartSignal, TimeProvider? time = null)
    {
        _runner = runner;
        _lastRun = lastRun;
        _pending = pending;
        _restartSignal = restartSignal;
        // A caller can pass its own clock; otherwise the system clock is used.
        _time = time ?? TimeProvider.System;
    }

    public HealthArea Area => HealthArea.Windows;

    /// <summary>
    /// A check that isn't <see cref="HealthContext.Deep"/> only reads what is already known, so it's quick.
    /// A deep check runs the full check-only repair sequence, which takes much longer.
    /// </summary>
    public TimeSpan Timeout(HealthContext context) => context.Deep
        ? TimeSpan.FromMinutes(45)
        : TimeSpan.FromSeconds(30);

    public async Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // Read once, so the saved run, the pending-repair expiry test and the trend all use the
        // same instant.
        var now = _time.GetUtcNow();
        var fixes = new List<HealthFix>();
        var advice = new List<string>();

        // Is Windows asking for a restart?
        var restartPending = _restartSignal.IsRestartPending();
        // The restart fix is added in both modes, and before any repair fix, so it comes first in
        // the list.
        if (restartPending)
        {
            fixes.Add(RestartFix());
        }

        if (context.Deep)
        {
            // The full sequence runs as one pass, and the reply tells us when another pass was already
            // running.
            var progress = new Progress<MaintenanceMachine.Core.Progress.OperationProgress>(p =>
                detail?.Report($"{p.StepLabel}: {p.Stage} {(p.Percent is double percent ? $"{percent:0}%" : string.Empty)}".Trim()));
            // Each progress line reads, for example, "DISM: Scanning 42%". When Percent is null
            // the trailing space is trimmed, leaving "DISM: Scanning". If detail is null the
            // reports go nowhere, but the run still proceeds.
            var results = await _runner.RunAsync(RepairPlanner.FullSequence(RepairMode.CheckOnly), progress, cancellationToken: cancellationToken);
            // If any step reports another run active, nothing is saved and no rows are built.
            if (results.Any(r => r.Outcome.AnotherRunActive))
            {
                return AreaResult.CouldNotCheck(Area, AnotherRunText);
            }

            var (text, overall) = NextSteps.Summarize(results);
            // The run is saved even when problems are found, so the next quick check can report
            // them without rescanning.
            _lastRun.Save(LastRepairRun.From(results, overall, now));

            // Steps still waiting for a restart are left out of the rows. Recurring files go into
            // the Remedy slot as a note, flagged when that step didn't succeed. The final
            // argument, ReportsPresentState, is false here but true on the quick-check rows.
            var items = results
                .Where(r => r.Outcome.Status != StepStatus.WaitingForRestart)
                .Select(r => new AreaItem(
                    r.Step.Title,
                    Map(r.Outcome.Status),
                    r.Outcome.Summary,
                    r.Outcome.RecurringFiles is { Count: > 0 } ? RepairOutcomes.RecurringNote(r.Outcome.RecurringFiles!, r.Outcome.Status != StepStatus.Succeeded) : null,
                    null,
                    false,
                    false,
                    false))
                .ToList();

            // A clean run with a restart pending is downgraded to NeedsAttention. Failed means
            // ActNow, and any other overall status means NeedsAttention.
            var status = overall switch
            {
                StepStatus.Succeeded => restartPending ? AreaStatus.NeedsAttention : AreaStatus.Good,
                StepStatus.Failed => AreaStatus.ActNow,
                _ => AreaStatus.NeedsAttention,
            };

            if (overall != StepStatus.Succeeded)
            {
                fixes.Add(RepairFix());
            }

            // When the run succeeds but some step still lists recurring files, the headline says
            // "no new problems" rather than "no problems".
            return new AreaResult(
                Area,
                status,
                overall == StepStatus.Succeeded
                    ? restartPending
                        ? "Windows files are fine, but Windows is waiting for a restart."
                        : results.Any(r => r.Outcome.RecurringFiles is not null and { Count: > 0 })
                            ? "Windows files checked: no new problems found."
                            : "Windows files checked: no problems found."
                    : text,
                items,
                fixes,
                advice);
        }

        // Quick check: nothing is scanned, and every row here reports present state.
        var items2 = new List<AreaItem>();
        if (restartPending)
        {
            items2.Add(new AreaItem("Restart", AreaStatus.NeedsAttention, "Windows is waiting for a restart to finish updates or repairs.", null, null, false, false, true));
        }

        // A repair that was paused and never got its restart stays listed until it has expired.
        var pending = _pending.Load();
        // An expired paused repair is only ignored here; it isn't removed from the store.
        if (pending is not null && !pending.IsExpired(now))
        {
            advice.Add("A Windows repair paused for a restart. Still to run: " + pending.RemainingTools + ". Open Windows repair and choose Resume.");
            items2.Add(new AreaItem(
                "Unfinished repair",
                AreaStatus.NeedsAttention,
                "Still to run: " + pending.RemainingTools + ".",
                null,
                null,
                false,
                false,
                true));
        }

        var last = _lastRun.Load();
        // The trend is assessed whether or not a last run exists, so a quick check can warn about
        // worsening damage on its own.
        var trend = RepairTrend.Assess(_runner.DismCounts(), now);
        if (last is not null)
        {
            items2.Add(new AreaItem("Last repair or check", Map(last.Overall), $"{last.Verdict} · {last.Describe(now)}", null, null, false, false, true));
        }

        AreaStatus status2;
        string headline;
        // The branch order matters: a failed last run wins over any trend. An Attention or
        // WaitingForRestart run offers a repair only when the trend isn't Stalled. A stalled trend
        // gets advice instead of another repair offer. With a Worsening trend, an Attention run
        // still takes the second branch, because Worsening isn't Stalled.
        if (last is not null && last.Overall == StepStatus.Failed)
        {
            status2 = AreaStatus.ActNow;
            headline = "The last Windows repair didn't complete.";
            fixes.Add(RepairFix());
        }
        else if (last is not null
            && last.Overall
                is StepStatus.Attention
                or StepStatus.WaitingForRestart
            && trend.Kind != TrendKind.Stalled)
        {
            status2 = AreaStatus.NeedsAttention;
            headline = "The last Windows check found problems that haven't been repaired yet.";
            fixes.Add(RepairFix());
        }
        else if (trend.Kind == TrendKind.Worsening)
        {
            status2 = AreaStatus.ActNow;
            headline = "Windows damage keeps growing after repairs, which can point at hardware.";
            advice.Add(trend.Text ?? "Check Drive health and run Windows Memory Diagnostic.");
        }
        else if (trend.Kind == TrendKind.Stalled)
        {
            status2 = AreaStatus.NeedsAttention;
            headline = "Some Windows damage keeps coming back after repairs.";
            advice.Add(trend.Text ?? "If your PC works fine, it's OK to leave it.");
        }
        else
        {
            status2 = AreaStatus.Good;
            headline = last is null
                ? "No problems known. Windows files haven't been checked yet: tick \"Also check Windows files\" for a full check."
                : "No problems known.";
        }

        // A pending restart only overrides a Good result; the restart fix itself was already added
        // at the top.
        if (restartPending && status2 == AreaStatus.Good)
        {
            status2 = AreaStatus.NeedsAttention;
            headline = "Windows is waiting for a restart.";
        }

        return new AreaResult(Area, status2, headline, items2, fixes, advice);
    }

    public async Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<MaintenanceMachine.Core.Progress.OperationProgress>? progress, CancellationToken cancellationToken)
    {
        // The fix argument is ignored, and the whole sequence always runs in Repair mode. A null
        // progress is replaced by a Progress that no one observes.
        var results = await _runner.RunAsync(
            RepairPlanner.FullSequence(RepairMode.Repair),
            progress ?? new Progress<MaintenanceMachine.Core.Progress.OperationProgress>(),
            cancellationToken: cancellationToken);
        // Skipped is set and nothing is saved, so the stored last run stays as it was.
        if (results.Any(r => r.Outcome.AnotherRunActive))
        {
            return new HealthFixOutcome(false, "Not run: another Windows repair is already running. Only one can run at a time; check again when it has finished.", false, true);
        }

        var (text, overall) = NextSteps.Summarize(results);
        var now = _time.GetUtcNow();
        _lastRun.Save(LastRepairRun.From(results, overall, now));
        // A null result saves nothing, so any earlier pending entry is left untouched.
        var pending = PendingRepair.From(results, now);
        if (pending is not null)
        {
            _pending.Save(pending);
        }

        // A restart is still needed when any step asked for one or is waiting for one.
        var pendingAfter = results.Any(r => r.Outcome.NeedsRestart || r.Outcome.Status == StepStatus.WaitingForRestart);
        // WaitingForRestart counts as success, with the restart reported through the third
        // argument.
        return new HealthFixOutcome(overall == StepStatus.Succeeded || overall == StepStatus.WaitingForRestart, text + ".", pendingAfter, false);
    }

    /// <summary>
    /// Map one repair-step outcome into the status vocabulary every area shares.
    /// </summary>
    private static AreaStatus Map(StepStatus status) => status switch
    {
        StepStatus.Succeeded => AreaStatus.Good,
        StepStatus.Failed => AreaStatus.ActNow,
        StepStatus.Attention or StepStatus.WaitingForRestart => AreaStatus.NeedsAttention,
        _ => AreaStatus.CouldNotCheck,
    };

    /// <summary>
    /// The repair fix both checks of this area surface. Kept in one place so its wording can't drift between
    /// the two paths.
    /// </summary>
    private HealthFix RepairFix()
    {
        return new HealthFix(
            Area,
            HealthFixKind.RepairWindows,
            "Check and repair Windows",
            "Damaged Windows files cause crashes, errors and failed updates.",
            "Makes a restore point, then runs CHKDSK, DISM and SFC to replace damaged Windows files with Microsoft's originals. Your files and apps aren't touched.",
            "Yes: the restore point can put Windows back as it was.",
            "20–40 minutes");
    }

    /// <summary>
    /// The restart fix, surfaced when Windows reports a restart pending.
    /// </summary>
    private HealthFix RestartFix()
    {
        return new HealthFix(
            Area,
            HealthFixKind.Restart,
            "Restart the PC",
            "Windows is waiting for a restart to finish updates or repairs.",
            "Restarts the PC at the end, after asking. Save your work first.",
            "Nothing to undo.",
            "A few minutes");
    }
}
