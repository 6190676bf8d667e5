/*
 * Runs a repair plan of restore point, chkdsk, DISM and SFC steps one at a time, reporting each
 * step's progress and result. It stops or holds the rest of the plan when a step fails, is
 * cancelled or leaves a DISM restart pending. RunAsync admits one run at a time through an
 * interlocked flag, then RunPlanAsync walks a queue that can grow by an SFC second pass, handing
 * each step to RunStepAsync. RunStepAsync launches the tool through RunToolAsync and turns its
 * output and new CBS.log lines into an outcome, while a five-second heartbeat keeps the progress
 * line and time-left figure moving. Step durations, DISM tallies and recurring SFC files are saved
 * through the injected stores, and ScheduleSpotFixAsync separately schedules a boot-time chkdsk
 * and confirms it from read-backs.
 */
using System.Globalization;
using System.Linq;
using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.Repair;

public sealed class RepairRunner
{
    /// <summary>
    /// Marked before DISM and SFC run and read from that mark afterwards, so only lines written
    /// during the step are parsed.
    /// </summary>
    public const string CbsLog = @"C:\Windows\Logs\CBS\CBS.log";

    private readonly IProcessRunner _processes;
    private readonly ILogWatcher _logs;
    private readonly IRestorePoint _restorePoint;
    private readonly IRepairHistory _history;
    private readonly RepairTimeEstimator _estimator;
    private readonly TimeProvider _time;
    /// <summary>
    /// These collaborators are optional and each is null-checked where used, so a runner without
    /// them skips restart checks, build info, DISM tallies, boot time, boot-check read-backs or
    /// recurring SFC files.
    /// </summary>
    private readonly IRestartSignal? _restartSignal;
    private readonly IWindowsBuildSource? _windowsBuild;
    private readonly IDismHistory? _dismHistory;
    private readonly IBootClock? _bootClock;
    private readonly IBootCheckState? _bootCheck;
    private readonly IRecurringSfcFiles? _recurringSfcFiles;

    public RepairRunner(
        IProcessRunner processes,
        ILogWatcher logs,
        IRestorePoint restorePoint,
        IRepairHistory history,
        TimeProvider? time = null,
        IRestartSignal? restartSignal = null,
        IWindowsBuildSource? windowsBuild = null,
        IDismHistory? dismHistory = null,
        IBootClock? bootClock = null,
        IBootCheckState? bootCheck = null,
        IRecurringSfcFiles? recurringSfcFiles = null)
    {
        _recurringSfcFiles = recurringSfcFiles;
        // Without an explicit boot-check state, the restart signal is reused when it also
        // implements IBootCheckState; if neither is available, ScheduleSpotFixAsync returns
        // Unconfirmed.
        _bootCheck = bootCheck ?? restartSignal as IBootCheckState;
        _bootClock = bootClock;
        _dismHistory = dismHistory;
        _restartSignal = restartSignal;
        _windowsBuild = windowsBuild;
        _processes = processes;
        _logs = logs;
        _restorePoint = restorePoint;
        _history = history;
        // Shares the history store that Report records finished step durations into.
        _estimator = new RepairTimeEstimator(history);
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The "about how long" figure the UI shows before a repair starts.</summary>
    public RepairTimeEstimator Estimator => _estimator;

    /// <summary>Running tallies of what DISM found and repaired, over time.</summary>
    public IReadOnlyList<DismCount> DismCounts() => _dismHistory?.Load() ?? Array.Empty<DismCount>();

    /// <summary>
    /// 0 while idle and 1 while a run is active; it is only changed through Interlocked and
    /// Volatile, so two concurrent callers get exactly one winner.
    /// </summary>
    private int _running;

    /// <summary>True while a repair is running.</summary>
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public event EventHandler? RunningChanged;

    public async Task<IReadOnlyList<StepResult>> RunAsync(
        IReadOnlyList<RepairStep> plan,
        IProgress<OperationProgress> progress,
        IProgress<RepairStepUpdate>? steps = null,
        CancellationToken cancellationToken = default)
    {
        // Atomically claims the flag; a caller that finds it already at 1 gets a result list back
        // instead of a run, and neither the flag nor the event is touched.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return AnotherRunActive(plan);
        RunningChanged?.Invoke(this, EventArgs.Empty);
        try { return await RunPlanAsync(plan, progress, steps, cancellationToken); }
        finally
        {
            // Cleared in finally so an exception or cancellation still frees the runner;
            // RunningChanged fires once on entry and once on exit.
            Volatile.Write(ref _running, 0);
            RunningChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static List<StepResult> AnotherRunActive(IReadOnlyList<RepairStep> plan)
    {
        // The explanation goes to the first step that isn't a restore point, or to the first step
        // if every step is one; all other steps are marked Skipped, all with zero duration. An
        // empty plan yields an empty list.
        var explained = plan.FirstOrDefault(s => s.Kind != RepairStepKind.RestorePoint) ?? plan.FirstOrDefault();
        return plan.Select(step => new StepResult(
            step,
            step == explained
                ? new StepOutcome(StepStatus.Failed, "Another Windows repair is already running",
                    new[] { "Only one can run at a time, so nothing was started and nothing was changed. Wait for the other one to finish (it shows on the Windows repair page or in Check my PC), then try again." },
                    false, false, false, false, false, false, null, null, true)
                : new StepOutcome(StepStatus.Skipped, "Not run", new[] { "Another Windows repair was already running." },
                    false, false, false, false, false, false, null, null, true),
            TimeSpan.Zero)).ToList();
    }

    private async Task<IReadOnlyList<StepResult>> RunPlanAsync(
        IReadOnlyList<RepairStep> plan,
        IProgress<OperationProgress> progress,
        IProgress<RepairStepUpdate>? steps,
        CancellationToken cancellationToken)
    {
        // Copied to a list because an SFC second pass can be inserted mid-loop, so queue.Count may
        // grow while iterating.
        var queue = plan.ToList();
        var results = new List<StepResult>();

        // The files SFC's first pass repaired, handed to the second pass. Null until a first
        // pass has repaired something.
        IReadOnlyList<string>? sfcRepaired = null;
        // Index in results of the SFC first pass, or -1 when none; it is set after Report has
        // added that pass, so results.Count - 1 points at it.
        int sfcFirstPass = -1;
        for (int i = 0; i < queue.Count; i++)
        {
            var step = queue[i];
            // Once the token is cancelled between steps, each remaining step reaches this branch
            // in turn and is reported Cancelled without running.
            if (cancellationToken.IsCancellationRequested)
            {
                Report(i, step, StepOutcome.Cancelled(step.Title), TimeSpan.Zero);
                continue;
            }

            // The Running update carries the same index that Report later uses for the final
            // status.
            steps?.Report(new RepairStepUpdate(i, step, StepStatus.Running, null));
            var started = _time.GetTimestamp();
            StepOutcome outcome;
            try
            {
                // Only a second pass receives the files the first pass repaired; every other step
                // gets null.
                outcome = await RunStepAsync(step, i, queue, progress, step.IsSecondPass ? sfcRepaired : null, cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException || cancellationToken.IsCancellationRequested)
            {
                // An exception counts as a cancel when it is an OperationCanceledException or the
                // token was already cancelled when it surfaced, so a tool ended by cancelling
                // isn't reported as an error.
                outcome = StepOutcome.Cancelled(step);
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Failed outcome carrying the exception type and
                // message; being Failed, it also stops the rest of the plan below.
                outcome = new StepOutcome(StepStatus.Failed,
                    "This step couldn't run",
                    new[] { step.ToolName + " couldn't be started or stopped with an unexpected error, so its result isn't known.",
                            "Restart the PC and try again.",
                            $"Technical details: {ex.GetType().Name}: {ex.Message}" });
            }
            var elapsed = _time.GetElapsedTime(started);
            // Only Succeeded and Attention durations are recorded, so failed or cancelled runs
            // don't enter the history; Report skips restore points as well.
            Report(i, step, outcome, elapsed, record: outcome.Status is StepStatus.Succeeded or StepStatus.Attention);

            // When SFC repairs something, it runs a second time to check that the repair held.
            if (step is { Kind: RepairStepKind.Sfc, Mode: RepairMode.Repair, IsSecondPass: false } && outcome.RepairedSomething)
            {
                // The copy keeps kind, mode and volume, and because it is flagged as a second pass
                // it can never insert another pass.
                queue.Insert(i + 1, step with { IsSecondPass = true });
                // An empty list when the outcome named no files, which the Count > 0 check below
                // treats as nothing to compare.
                sfcRepaired = outcome.SfcFiles ?? Array.Empty<string>();
                sfcFirstPass = results.Count - 1;
            }

            // If the second pass still reports every file the first pass repaired as recurring,
            // the first pass didn't really fix anything.
            if (step.IsSecondPass && sfcFirstPass >= 0 && outcome is { Status: StepStatus.Succeeded })
            {
                // Example: the first pass repaired A and B and the second reports A, B and C as
                // recurring, so every repaired file recurs and the first pass is rewritten as
                // having repaired nothing; if only A recurred, it stands. Names compare
                // case-insensitively.
                var kept = outcome.RecurringFiles;
                if (kept is { Count: > 0 } && sfcRepaired is { Count: > 0 }
                    && sfcRepaired.All(f => outcome.RecurringFiles!.Contains(f, StringComparer.OrdinalIgnoreCase)))
                {
                    var first = results[sfcFirstPass];
                    // Only the stored result changes; the update already sent to steps for the
                    // first pass is not sent again.
                    results[sfcFirstPass] = first with { Outcome = first.Outcome with { RepairedSomething = false } };
                }
            }

            // An *error* or a cancel stops the rest of the plan: chaining further Windows-changing steps
            // after one already failed is asking for trouble. A failed restore point doesn't stop the
            // repair, and a step that simply *found something it decided to leave* is not a failure.
            if (outcome.Status == StepStatus.Cancelled || (outcome.Status == StepStatus.Failed && step.Kind != RepairStepKind.RestorePoint))
            {
                // After a cancel the remaining steps are marked Cancelled, after a failure
                // Skipped, each naming the step that stopped the plan; the break then ends the
                // loop.
                for (int j = i + 1; j < queue.Count; j++)
                {
                    var skipped = new StepOutcome(outcome.Status == StepStatus.Cancelled ? StepStatus.Cancelled : StepStatus.Skipped,
                        outcome.Status == StepStatus.Cancelled ? "Not run — cancelled" : "Not run",
                        new[] { $"Skipped because \"{step.Title}\" didn't complete." });
                    Report(j, queue[j], skipped, TimeSpan.Zero);
                }
                break;
            }

            // A restart needed by the last step holds nothing, since no steps remain, and the loop
            // simply ends.
            if (i < queue.Count - 1 && NeedsRestart(step, outcome))
            {
                for (int j = i + 1; j < queue.Count; j++)
                {
                    var waiting = new StepOutcome(StepStatus.WaitingForRestart,
                        "Waiting for a restart",
                        new[] { "Windows needs a restart to finish DISM's repairs. This step runs when you resume after restarting." });
                    Report(j, queue[j], waiting, TimeSpan.Zero);
                }
                break;
            }
        }
        return results;

        // Appends the result, sends the final status and records history. A DISM tally is saved
        // whenever the outcome has a detected count, whatever its status, with a missing repaired
        // count saved as 0.
        void Report(int index, RepairStep step, StepOutcome outcome, TimeSpan duration, bool record = false)
        {
            results.Add(new StepResult(step, outcome, duration));
            steps?.Report(new RepairStepUpdate(index, step, outcome.Status, outcome));
            if (record && step.Kind != RepairStepKind.RestorePoint)
                _history.Record(step.Kind, step.Mode, duration);
            if (step.Kind == RepairStepKind.Dism && outcome.DetectedCorruption is { } detected)
                _dismHistory?.Record(new DismCount(_time.GetUtcNow(), step.Mode, detected, outcome.RepairedCorruption ?? 0, _bootClock?.LastBoot));
        }
    }

    private async Task<StepOutcome> RunStepAsync(
        RepairStep step,
        int index,
        List<RepairStep> queue,
        IProgress<OperationProgress> progress,
        IReadOnlyList<string>? sfcRepairedThisRun,
        CancellationToken ct)
    {
        // Example: index 1 in a three-step queue running DISM gives "Step 2 of 3 · DISM"; the
        // count includes an inserted second pass.
        var label = $"Step {index + 1} of {queue.Count} · {step.ToolName}";
        // Steps after this one, taken once at the start, feed the overall time-left estimate.
        var waiting = queue.Skip(index + 1).ToList();
        var startedAt = _time.GetTimestamp();
        double? lastPercent = null;
        // Time since the last percentage change is the silence the estimator uses to judge a
        // stall.
        long lastChangeAt = startedAt;
        // Guards current, lastPercent and lastChangeAt, which both the tool's output callback and
        // the heartbeat task change.
        var gate = new object();

        (string Stage, double? Percent) current = (step.Title, null);
        string? detail = null;
        void Report(string stage, double? percent, string? detail = null)
        {
            // Monitor locks are reentrant, so the heartbeat calling Report while already holding
            // gate doesn't deadlock.
            lock (gate) { ReportLocked(stage, percent, detail); }

        }

        void ReportLocked(string stage, double? percent, string? detail)
        {
            var now = _time.GetTimestamp();
            // Only a changed percentage resets the silence clock; the heartbeat repeating the same
            // value lets silence keep growing.
            if (percent != lastPercent) { lastPercent = percent; lastChangeAt = now; }
            var silence = _time.GetElapsedTime(lastChangeAt, now);
            var stepLeft = _estimator.Remaining(step, _time.GetElapsedTime(startedAt, now), percent, silence);
            var overall = _estimator.Overall(stepLeft, waiting);
            // With no steps after this one, only the step's own figure shows; otherwise the
            // overall figure follows, with " left" turned into " in total".
            var timeLeft = waiting.Count == 0
                ? stepLeft.Describe()
                : stepLeft.Describe() + " for this step · " + overall.Describe().Replace(" left", " in total", StringComparison.Ordinal);
            progress.Report(new OperationProgress(stage, percent, detail,
                RepairTimeEstimator.Guidance(step, percent, stepLeft.IsStalled), label, timeLeft));
        }

        // Percentages from chkdsk and DISM move and then stop. A bar that stops moving reads as a
        // program that has hung, so the line is refreshed every few seconds with the time left,
        // and during a DISM repair with what CBS.log says is being downloaded.
        using var heartbeat = new PeriodicTimer(TimeSpan.FromSeconds(5));
        Report(current.Stage, current.Percent);
        // Download detail is only watched during a DISM repair.
        var detailWatch = step.Kind == RepairStepKind.Dism && step.Mode == RepairMode.Repair;
        // Marked at step start so the first tick reads only lines written since; 0 is unused when
        // not watching.
        var detailMark = detailWatch ? _logs.Mark(CbsLog) : 0;
        (long Fetched, long Total)? lastDownload = null;
        // Runs on the thread pool without a token; it ends only when the timer is disposed in
        // finally, which makes WaitForNextTickAsync return false.
        var beating = Task.Run(async () =>
        {
            while (await heartbeat.WaitForNextTickAsync(CancellationToken.None))
            {
                if (detailWatch)
                {
                    var mark = _logs.Mark(CbsLog);
                    // The new mark is taken before reading, so the next tick starts where this one
                    // began. Only a download figure that differs from the last one replaces the
                    // detail.
                    if (RepairDownload.Latest(_logs.ReadSince(CbsLog, detailMark)) is { } d && d != lastDownload)
                    {
                        lastDownload = d;
                        detail = RepairDownload.Describe(d);

                        // A new download figure counts as activity, so the stall clock restarts.
                        lock (gate) { lastChangeAt = _time.GetTimestamp(); }
                    }
                    detailMark = mark;
                }
                // The repeat uses the latest stage, percentage and detail, so the time-left text
                // refreshes even while the tool prints nothing.
                lock (gate) { Report(current.Stage, current.Percent, detail); }
            }
        }, CancellationToken.None);

        try
        {
            switch (step.Kind)
            {
                case RepairStepKind.Chkdsk:
                {
                    var chkdsk = new ChkdskOutputParser();
                    // Each parsed progress value is stored under the lock before reporting, so the
                    // heartbeat repeats the newest stage.
                    var exit = await RunToolAsync(new ToolCommand("chkdsk.exe", step.Volume + " /scan",
                            OutputCapture.PipeOem, null), chkdsk,
                        p => { lock (gate) { current = (p.Stage, p.Percent); } Report(p.Stage, p.Percent); }, ct);
                    // A chkdsk step is expected to carry a volume, hence the null-forgiving
                    // operator.
                    return RepairOutcomes.Chkdsk(step.Volume!, exit, chkdsk.Text);
                }

                case RepairStepKind.Dism:
                {
                    var dism = new DismOutputParser(step.Mode);
                    // Marked before DISM starts so fromLog holds only what this run wrote.
                    var logMark = _logs.Mark(CbsLog);
                    var operation = step.Mode == RepairMode.Repair ? "/RestoreHealth" : "/ScanHealth";
                    // /English keeps DISM's output in English whatever the display language, so
                    // the parser reads a single set of messages.
                    var exit = await RunToolAsync(new ToolCommand("dism.exe", "/Online /Cleanup-Image " + operation + " /English",
                            OutputCapture.PipeOem, null), dism,
                        p => { lock (gate) { current = (p.Stage, p.Percent); } Report(p.Stage, p.Percent, detail); }, ct);
                    var fromLog = _logs.ReadSince(CbsLog, logMark);
                    return RepairOutcomes.Dism(step.Mode, exit, dism.Text, fromLog, _windowsBuild?.Current());
                }

                case RepairStepKind.RestorePoint:
                    return await RestorePointAsync(ct);

                default: // SFC
                {
                    var sfc = new SfcOutputParser();
                    var logMark = _logs.Mark(CbsLog);
                    var operation = step.Mode == RepairMode.Repair ? "/scannow" : "/verifyonly";
                    // SFC runs under a pseudo console, so RunToolAsync renders its output on a
                    // virtual screen before parsing.
                    var exit = await RunToolAsync(new ToolCommand("sfc.exe", operation, OutputCapture.PseudoConsole, null), sfc,
                        p => { lock (gate) { current = (p.Stage, p.Percent); } Report(p.Stage, p.Percent); }, ct);

                    // The files earlier runs on this machine kept finding, so the outcome can name them.
                    var known = _recurringSfcFiles?.Load() ?? Array.Empty<string>();
                    var fromLog = _logs.ReadSince(CbsLog, logMark);
                    var outcome = RepairOutcomes.Sfc(step.Mode, exit, sfc.Text, fromLog, known, sfcRepairedThisRun);

                    // Saved whenever the list has changed, including when it has emptied.
                    var updated = RecurringSfcFiles.After(known, outcome);
                    // Saves when the counts differ or any updated name is missing from known,
                    // ignoring case. Example: known {A, B} and updated {A} saves, while known {A}
                    // and updated {a} does not.
                    if (_recurringSfcFiles != null && (updated.Count != known.Count || !updated.All(f => known.Contains(f, StringComparer.OrdinalIgnoreCase))))
                        _recurringSfcFiles.Save(updated);
                    return outcome;
                }
            }
        }
        finally
        {
            // Disposing the timer ends the heartbeat loop, and awaiting it ensures no progress
            // report arrives after the step returns.
            heartbeat.Dispose();
            await beating;
        }
    }

    // runs a tool, feeding its output to the progress parser
    private async Task<int> RunToolAsync(ToolCommand command, ToolOutputParser parser, Action<ToolProgress> onProgress, CancellationToken ct)
    {
        // Piped output goes straight to the parser chunk by chunk, raising progress only when Feed
        // returns true and a latest value exists.
        if (command.Capture != OutputCapture.PseudoConsole)
        {
            return await _processes.RunAsync(command, chunk =>
            {
                if (parser.Feed(chunk) && parser.Latest is { } p) onProgress(p);
            }, ct);
        }

        // Output is drawn on a 120-column virtual screen, and only a changed, non-empty current
        // line reaches the parser, with a carriage return appended.
        var screen = new VirtualScreen(120);
        var lastLine = string.Empty;
        var exit = await _processes.RunAsync(command, chunk =>
        {
            screen.Feed(chunk);
            var line = screen.CurrentLine;
            if (line != lastLine && line.Length > 0)
            {
                lastLine = line;
                if (parser.Feed(line + "\r") && parser.Latest is { } p) onProgress(p);
            }
        }, ct);
        // After exit the whole screen text is fed, framed by newlines, so the parser's Text holds
        // the final output for the outcome.
        parser.Feed("\n" + screen.Text + "\n");
        return exit;
    }

    private async Task<StepOutcome> RestorePointAsync(CancellationToken ct)
    {
        var (result, detail) = await _restorePoint.CreateAsync("Maintenance Machine: before Windows repair", ct);
        // Any result other than the three named ones is Failed, and a failed restore point doesn't
        // stop the plan.
        return result switch
        {
            RestorePointResult.Created =>
                new StepOutcome(StepStatus.Succeeded, "Restore point created",
                    new[] { "You can undo these repairs from System Restore if needed." }),
            RestorePointResult.RecentOneExists =>
                new StepOutcome(StepStatus.Succeeded, "A recent restore point already exists",
                    new[] { "Windows only makes one restore point a day, and there's one from the last 24 hours you can go back to." }),
            RestorePointResult.Disabled =>
                new StepOutcome(StepStatus.Attention, "No restore point — System Restore is turned off",
                    new[] { "System Restore is off for the Windows drive, so these repairs can't be undone that way. DISM and SFC only replace damaged Windows files with good copies." }),
            _ =>
                new StepOutcome(StepStatus.Failed, "The restore point couldn't be created",
                    new[] { detail ?? "Windows didn't create a restore point.",
                            "The repair continues; DISM and SFC only replace damaged Windows files with good copies." })
        };
    }

    /// <summary>
    /// Schedules chkdsk /spotfix for a drive, answering its question so the disk is checked at the
    /// next startup. The scheduling is then confirmed by reading the boot registry and the disk's
    /// dirty flag back (BootCheck.Judge) rather than by trusting chkdsk's exit.
    /// </summary>
    public async Task<SpotFixResult> ScheduleSpotFixAsync(string volume, CancellationToken ct, CultureInfo? uiCulture = null)
    {
        // The answer comes from the UI culture, since chkdsk asks its question in the local
        // language; it is written to stdin with CRLF.
        var yes = BootCheck.YesAnswer(uiCulture ?? CultureInfo.CurrentUICulture);
        try
        {
            // The exit code is ignored; the read-backs below decide the result.
            await _processes.RunAsync(
                new ToolCommand("chkdsk.exe", volume + " /spotfix", OutputCapture.PipeOem, yes + "\r\n"),
                _ => { }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* read-backs below decide */ }

        // Without boot-check state the scheduling can't be read back, so it stays unconfirmed.
        if (_bootCheck is null) return SpotFixResult.Unconfirmed;
        return BootCheck.Judge(volume, _bootCheck.BootExecute(), _bootCheck.IsDirty(volume));
    }

    /// <summary>
    /// A DISM repair that finished but needs Windows to restart (as DISM reports it, or as the
    /// restart signal shows) holds the rest of the plan until after the restart.
    /// </summary>
    private bool NeedsRestart(RepairStep step, StepOutcome outcome)
    {
        // The hold applies only to a DISM repair that ended Succeeded or Attention, when DISM's
        // outcome demanded a restart or the restart signal reports one pending.
        return step is { Kind: RepairStepKind.Dism, Mode: RepairMode.Repair }
            && outcome.Status is StepStatus.Succeeded or StepStatus.Attention
            && ((outcome.RestartRequiredByWindows)
                || (_restartSignal?.IsRestartPending() == true));
    }
}
