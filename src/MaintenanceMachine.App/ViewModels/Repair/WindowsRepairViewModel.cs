/*
 * View model for a Windows repair page that moves through the stages Ready, Preparing, Issues,
 * Running and Done. Commands build a plan of repair steps, ask the licence gate when the plan
 * holds any repair-mode step, run the preflight checks, then hand the plan to the shared
 * RepairRunner on a background thread while step updates fill the Steps rows. Finished results are
 * saved as the last run, and a run paused for a restart is saved as a pending repair. The sign-in
 * resume task is scheduled or cancelled through one chained task, so the changes apply in the
 * order they were asked for. The runner's RunningChanged event is posted back to the UI context
 * captured at construction, which keeps the start buttons in step with runs started elsewhere.
 */
namespace MaintenanceMachine.App.ViewModels.Repair;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Repair;
using Microsoft.Extensions.Logging;
using static Microsoft.Extensions.Logging.LoggerExtensions;

public sealed partial class WindowsRepairViewModel : ObservableObject
{
    private readonly RepairRunner _runner;
    private readonly IRepairEnvironment _environment;
    private readonly IRestartService _restart;
    private readonly ILastRepairStore _lastRun;
    private readonly IActivityLog? _activity;
    private readonly IPendingRepairStore _pendingStore;
    private readonly IBootClock _boot;
    private readonly IResumeAtSignIn _resumeAtSignIn;
    private readonly TimeProvider _time;
    private readonly ILogger<WindowsRepairViewModel> _logger;
    /// <summary>
    /// Captured at construction and used to post RunningChanged notifications back to the UI
    /// thread; when it is null, those notifications are raised inline on whatever thread the runner
    /// uses.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    private readonly ILicenseGate? _licenseGate;
    /// <summary>
    /// Replaced by each RunAsync, so Cancel always signals the latest run; before the first run it
    /// is null and Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True only between the start of a run and its final results; OnStepUpdate drops updates while
    /// it is false, so a progress post that arrives late can't overwrite the final rows.
    /// </summary>
    private bool _acceptUpdates;
    /// <summary>
    /// The plan held while the Issues stage shows warnings, so ContinueAnyway can run it without
    /// rebuilding it.
    /// </summary>
    private IReadOnlyList<RepairStep> _pendingPlan = [];
    /// <summary>
    /// Guards reading and replacing _signInWork, the tail of the chain of sign-in task changes.
    /// </summary>
    private readonly Lock _signInGate = new();
    private Task _signInWork = Task.CompletedTask;

    /// <summary>
    /// CHKDSK gets a single action label and a null second label, while DISM and SFC each offer a
    /// check-only label and a check-and-repair label.
    /// </summary>
    public IReadOnlyList<RepairToolCard> Tools { get; } =
    [
        new RepairToolCard(
            RepairTool.Chkdsk,
            "CHKDSK — file system check",
            "Checks the Windows drive's filing structure for errors. Runs live without a restart; any fixes are scheduled for your next restart.",
            RepairPlanner.OrderNote(RepairTool.Chkdsk),
            "Check the drive",
            null),
        new RepairToolCard(
            RepairTool.Dism,
            "DISM — component store repair",
            "Checks and repairs Windows' store of known-good files, downloading good copies from Windows Update when needed.",
            RepairPlanner.OrderNote(RepairTool.Dism),
            "Check only",
            "Check and repair"),
        new RepairToolCard(
            RepairTool.Sfc,
            "SFC — system file repair",
            "Checks every protected Windows system file and replaces damaged ones with good copies from the component store.",
            RepairPlanner.OrderNote(RepairTool.Sfc),
            "Check only",
            "Check and repair"),
    ];

    /// <summary>
    /// Filled once in the constructor; HasOtherDrives raises no change notification and relies on
    /// this list staying fixed after that.
    /// </summary>
    public ObservableCollection<VolumeOption> OtherDrives { get; } = new();

    public string OtherDrivesNote { get; } =
        $"CHKDSK checks the Windows drive ({RepairPlanner.SystemVolume}). Also check:";

    /// <summary>
    /// Rows are seeded from the plan in RunAsync, then amended by OnStepUpdate during the run and
    /// by ShowFinal at the end.
    /// </summary>
    public ObservableCollection<RepairStepItem> Steps { get; } = new();

    public ObservableCollection<PreflightIssue> Issues { get; } = new();

    public ObservableCollection<NextStep> Next { get; } = new();

    public WindowsRepairViewModel(
        RepairRunner runner,
        IRepairEnvironment environment,
        IRestartService restart,
        Func<IReadOnlyList<(string Letter, string Label)>> otherDrives,
        ILastRepairStore lastRun,
        IPendingRepairStore pendingStore,
        IBootClock boot,
        IResumeAtSignIn resumeAtSignIn,
        ILogger<WindowsRepairViewModel> logger,
        TimeProvider? time = null,
        IActivityLog? activity = null,
        ILicenseGate? licenseGate = null)
    {
        _activity = activity;
        _licenseGate = licenseGate;
        _pendingStore = pendingStore;
        _boot = boot;
        _resumeAtSignIn = resumeAtSignIn;
        _runner = runner;
        _environment = environment;
        _restart = restart;
        _lastRun = lastRun;
        _time = time ?? TimeProvider.System;
        _logger = logger;
        // Captured here because later work runs on pool threads, where Current is usually null.
        _ui = SynchronizationContext.Current;
        // The runner is shared, so its running state can change because of runs started from other
        // places; the handler only refreshes AnotherRunActive and CanStart.
        runner.RunningChanged += OnEngineRunningChanged;

        LastRun = lastRun.Load();
        Pending = pendingStore.Load();
        // The comparison with true treats a missing pending repair as not expired; the forget call
        // is not awaited, so the constructor returns before the sign-in task is cancelled.
        if (Pending?.IsExpired(_time.GetUtcNow()) == true)
        {
            // An aged-out pause is forgotten outright.
            _ = ForgetPendingCoreAsync();
        }

        // The drive source is called once, and each letter and label pair becomes an unticked
        // option.
        foreach (var (letter, label) in otherDrives())
        {
            OtherDrives.Add(new VolumeOption(letter, label));
        }
    }

    /// <summary>The take-it-further rows and the check boxes only appear when another drive is
    /// attached.</summary>
    public bool HasOtherDrives => OtherDrives.Count > 0;

    /// <summary>
    /// Every flag derived from Stage is listed here, so a single assignment refreshes the whole
    /// page's visibility and the start gate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsReady),
        nameof(IsPreparing),
        nameof(IsIssues),
        nameof(IsRunning),
        nameof(IsDone),
        nameof(IsBusy),
        nameof(ShowPendingDot),
        nameof(AnotherRunActive),
        nameof(CanStart))]
    public partial RepairStage Stage { get; set; }

    /// <summary>
    /// True when the runner is busy while this page is neither preparing nor running, meaning the
    /// runner is working for someone else. For example, if the runner is running and Stage is Done,
    /// this is true and CanStart is false.
    /// </summary>
    public bool AnotherRunActive => _runner.IsRunning && !IsBusy;

    public bool CanStart => !AnotherRunActive;

    /// <summary>
    /// RunningChanged may be raised on a runner thread, and bindings need the notifications on the
    /// UI thread.
    /// </summary>
    private void OnEngineRunningChanged(object? sender, EventArgs e)
    {
        if (_ui is null)
        {
            NotifyRunGateChanged();
            return;
        }

        _ui.Post(_ => NotifyRunGateChanged(), null);
    }

    private void NotifyRunGateChanged()
    {
        OnPropertyChanged(nameof(AnotherRunActive));
        OnPropertyChanged(nameof(CanStart));
    }

    public bool IsReady => Stage == RepairStage.Ready;

    public bool IsPreparing => Stage == RepairStage.Preparing;

    public bool IsIssues => Stage == RepairStage.Issues;

    public bool IsRunning => Stage == RepairStage.Running;

    public bool IsDone => Stage == RepairStage.Done;

    public bool IsBusy => Stage is RepairStage.Preparing or RepairStage.Running;

    [ObservableProperty] private string _headline = string.Empty;
    [ObservableProperty] private StepStatus _overall;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _hasPendingRestart;
    [ObservableProperty] private ProgressTracker? _tracker;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLastRun), nameof(HasNoLastRun), nameof(LastRunVerdict), nameof(LastRunTone))]
    public partial LastRepairRun? LastRun { get; set; }

    [ObservableProperty] private string _lastRunDetail = string.Empty;

    /// <summary>
    /// Setting Pending also refreshes HasPending and ShowPendingDot, which the paused-repair banner
    /// and the dot depend on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPending), nameof(ShowPendingDot))]
    private PendingRepair? _pending;

    [ObservableProperty] private string _pendingDetail = string.Empty;
    [ObservableProperty] private string? _pendingMessage;

    public bool HasLastRun => LastRun is not null;

    public bool HasNoLastRun => LastRun is null;

    public string LastRunVerdict => LastRun?.Verdict ?? string.Empty;

    public StepStatus LastRunTone => LastRun?.Overall ?? StepStatus.Waiting;

    public bool HasPending => Pending is not null;

    /// <summary>
    /// The dot is hidden while this page is busy, even if a paused repair exists.
    /// </summary>
    public bool ShowPendingDot => HasPending && !IsBusy;

    [ObservableProperty] private bool _reopenAfterRestart = true;

    /// <summary>Bursts of toggle clicks chain their registrations in order, so the box on screen is
    /// the toggle the machine ended up applying.</summary>
    private Task ChangeSignInTaskAsync(Action change)
    {
        // Under the lock, each change is chained behind the previous one, so two quick clicks
        // apply in click order. ContinueWith with no options runs even if an earlier link faulted,
        // and the catch keeps every link from faulting, so awaiting the returned task never
        // throws.
        lock (_signInGate)
        {
            return _signInWork = _signInWork.ContinueWith(
                _ =>
                {
                    try
                    {
                        change();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Couldn't change the resume-at-sign-in task");
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }

    [RelayCommand]
    private Task ResumeAsync()
    {
        // A snapshot, so a concurrent Forget can't turn the value into null between the checks and
        // the resume.
        var pending = Pending;
        if (pending is null)
        {
            return Task.CompletedTask;
        }

        // The paused steps wait for the restart they were paused for.
        if (!pending.RestartedSince(_boot.LastBoot))
        {
            PendingMessage =
                "Your PC hasn't restarted since the repair paused. Restart first, then choose Resume.";
            return Task.CompletedTask;
        }

        return ResumeCoreAsync(pending);
    }

    private async Task ResumeCoreAsync(PendingRepair pending)
    {
        // Resumes with only the steps still remaining, and asks the gate for those steps alone.
        if (!await RepairAllowedAsync(pending.Remaining))
        {
            return;
        }

        // The gate is asked first, so declining keeps the paused repair.
        await ForgetPendingCoreAsync();
        // The remaining steps go through PrepareAsync, so the preflight checks run again after the
        // restart.
        await PrepareAsync(pending.Remaining);
    }

    [RelayCommand]
    private Task ForgetPending() => ForgetPendingCoreAsync();

    /// <summary>Refreshes the wording of the last-run and paused-repair summaries.</summary>
    public void RefreshLastRun()
    {
        // Both summaries are worded against the current time, so they go stale until this is
        // called again, for example when Back is pressed or a run finishes.
        LastRunDetail = LastRun?.Describe(_time.GetUtcNow()) ?? string.Empty;
        var pending = Pending;
        // The elapsed time since PausedAt and PausedAt itself are passed to LastRepairRun.Ago to
        // word how long ago the repair paused.
        PendingDetail = pending is null
            ? string.Empty
            : $"Paused {LastRepairRun.Ago(_time.GetUtcNow() - pending.PausedAt, pending.PausedAt)} so Windows could restart. " +
              $"Still to run: {pending.RemainingTools}.";
    }

    // ---- Starting a run ----
    [RelayCommand]
    private async Task StartFullAsync(string mode)
    {
        // Only ticked drives are added to the full sequence; the Windows drive is always part of
        // it.
        var otherVolumes = OtherDrives.Where(d => d.IsSelected).Select(d => d.Letter).ToList();
        var plan = RepairPlanner.FullSequence(Mode(mode), extraVolumes: otherVolumes);
        // The gate is asked before the paused repair is dropped, so declining leaves the pending
        // repair in place.
        if (!await RepairAllowedAsync(plan))
        {
            return;
        }

        if (Pending is not null)
        {
            // Starting over supersedes the paused repair.
            await ForgetPendingCoreAsync();
        }

        await PrepareAsync(plan);
    }

    [RelayCommand]
    private Task StartToolAsync(string toolAndMode)
    {
        // The parameter is "tool" or "tool:mode". For example, "sfc:repair" gives Sfc in Repair
        // mode, while "chkdsk" has no second part, falls back to "check" and gives CheckOnly.
        // Enum.Parse ignores case and throws on a name it doesn't know.
        var parts = toolAndMode.Split(':');
        var tool = Enum.Parse<RepairTool>(parts[0], ignoreCase: true);
        var mode = Mode(parts.ElementAtOrDefault(1) ?? "check");
        return PrepareIfAllowedAsync(RepairPlanner.Single(tool, mode));
    }

    /// <summary>
    /// Only "repair", in any case, selects Repair; every other string, including "check", is
    /// CheckOnly.
    /// </summary>
    private static RepairMode Mode(string mode) => mode.Equals("repair", StringComparison.OrdinalIgnoreCase)
        ? RepairMode.Repair
        : RepairMode.CheckOnly;

    /// <summary><see cref="RepairMode.CheckOnly"/> runs are always allowed; a plan with any
    /// <see cref="RepairMode.Repair"/> step asks the licence gate once.</summary>
    private Task<bool> RepairAllowedAsync(IReadOnlyList<RepairStep> plan) =>
        plan.Any(s => s.Mode == RepairMode.Repair)
            ? _licenseGate.AllowsAsync("Windows repair: Check and repair")
            : Task.FromResult(true);

    /// <summary>
    /// The gate was already asked before PrepareAsync stopped at Issues, so the held plan runs
    /// directly.
    /// </summary>
    [RelayCommand]
    private Task ContinueAnywayAsync() => RunAsync(_pendingPlan);

    [RelayCommand]
    private void Back()
    {
        // The summaries are reworded before returning to Ready, so their "ago" text reflects the
        // current time.
        RefreshLastRun();
        Stage = RepairStage.Ready;
        Message = null;
    }

    private async Task RunAsync(IReadOnlyList<RepairStep> plan)
    {
        // A fresh source per run; an earlier run's cancellation doesn't carry into this one.
        _cts = new CancellationTokenSource();
        Steps.Clear();
        foreach (var step in plan)
        {
            Steps.Add(new RepairStepItem(step));
        }

        // Reading plan[0] requires the plan to hold at least one step.
        Tracker = new ProgressTracker(plan[0].Title);
        Stage = RepairStage.Running;

        var tracker = Tracker;
        // Set before the runner starts, so the first step updates are accepted.
        _acceptUpdates = true;
        // Step updates come back on the UI thread when there is one; otherwise they apply inline.
        IProgress<RepairStepUpdate> stepUpdates = SynchronizationContext.Current is not null
            ? new Progress<RepairStepUpdate>(OnStepUpdate)
            : new InlineProgress<RepairStepUpdate>(OnStepUpdate);

        try
        {
            var token = _cts.Token;
            // Task.Run keeps the runner's synchronous start from blocking the UI thread.
            var results = await Task.Run(() => _runner.RunAsync(plan, tracker, stepUpdates, token));
            await ShowResultsAsync(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Repair run failed");
            // Updates are stopped before the failure text is set, so no late step update lands
            // beside it.
            _acceptUpdates = false;
            Headline = "Something went wrong";
            Overall = StepStatus.Failed;
            Message = "The repair stopped unexpectedly: " + ex.Message;
        }
        finally
        {
            // Whatever the outcome, the page ends at Done, so the results or the failure text are
            // shown.
            _acceptUpdates = false;
            Stage = RepairStage.Done;
        }
    }

    private void OnStepUpdate(RepairStepUpdate update)
    {
        // Reports posted after the run has ended are ignored.
        if (!_acceptUpdates)
        {
            return;
        }

        // The running rows are created from the plan before the run starts; a step the runner
        // adds later gets its row here.
        while (Steps.Count <= update.Index)
        {
            // Missing rows are appended using this update's step, until a row exists at the
            // reported index.
            Steps.Add(new RepairStepItem(update.Step));
        }

        // If the row at the reported index belongs to a different step, a new row is inserted
        // there and later rows move down; this covers a step the runner adds in the middle of the
        // plan.
        var item = Steps[update.Index].Step == update.Step ? Steps[update.Index] : InsertRow(update);
        item.Status = update.Status;
        if (update.Outcome is { } outcome)
        {
            item.Summary = outcome.Summary;
            item.Details = outcome.Details;
            item.Technical = outcome.Technical;
        }
    }

    private void ShowFinal(StepResult result)
    {
        // Applies one step's final result to its row.
        var item = Steps.FirstOrDefault(s => s.Step == result.Step);
        if (item is null)
        {
            item = new RepairStepItem(result.Step);
            Steps.Add(item);
        }

        item.Status = result.Outcome.Status;
        item.Summary = result.Outcome.Summary;
        item.Details = result.Outcome.Details;
        item.Technical = result.Outcome.Technical;
        // A zero or negative duration leaves the duration text empty.
        item.Duration = result.Duration > TimeSpan.Zero ? HeartbeatText.FormatDuration(result.Duration) : null;
    }

    private RepairStepItem InsertRow(RepairStepUpdate update)
    {
        var item = new RepairStepItem(update.Step);
        Steps.Insert(update.Index, item);
        return item;
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private async Task DoNextAsync(NextStep next)
    {
        // Actions that match no case, including a file system fix with no volume, do nothing.
        switch (next.Action)
        {
            case NextAction.ScheduleFileSystemFix when next.Volume is not null:
                if (!await _licenseGate.AllowsAsync("Windows repair: schedule the file system fix"))
                {
                    return;
                }

                // CancellationToken.None, so the Cancel command doesn't stop the scheduling.
                var result = await Task.Run(() => _runner.ScheduleSpotFixAsync(next.Volume, CancellationToken.None));
                _logger.LogInformation(
                    "CHKDSK fix for {Volume} at the next restart: {Result}", next.Volume, result);
                // Only Scheduled is worded as done; NotScheduled and any other result give the
                // manual chkdsk command instead.
                Message = result switch
                {
                    SpotFixResult.Scheduled =>
                        $"The file system fix for {next.Volume} will run the next time you restart.",
                    SpotFixResult.NotScheduled =>
                        $"The fix for {next.Volume} couldn't be scheduled. You can run " +
                        $"\"chkdsk {next.Volume} /spotfix\" from an administrator command prompt.",
                    // Saying so is better than claiming a schedule Windows didn't confirm.
                    _ =>
                        $"The fix for {next.Volume} may not have been scheduled: Windows didn't " +
                        $"confirm it. To be sure, run \"chkdsk {next.Volume} /spotfix\" from an " +
                        "administrator command prompt and answer yes.",
                };
                // The timeline records the fix only when Windows confirmed the schedule.
                if (result == SpotFixResult.Scheduled)
                {
                    _activity?.Record(ActivityKind.ChkdskScheduled,
                        "CHKDSK fix for " + next.Volume + " scheduled for the next restart.");
                }
                break;

            case NextAction.Restart:
                await RestartNowAsync();
                break;

            case NextAction.RunDismThenSfc:
                // DISM runs before SFC because SFC takes its good copies from the component store
                // that DISM repairs, and the restore point comes first of all.
                await PrepareIfAllowedAsync([
                    new RepairStep(RepairStepKind.RestorePoint, RepairMode.Repair),
                    new RepairStep(RepairStepKind.Dism, RepairMode.Repair),
                    new RepairStep(RepairStepKind.Sfc, RepairMode.Repair)]);
                break;

            case NextAction.RunFullRepair:
                // This goes through StartFullAsync, so ticked drives, the gate and replacing a
                // paused repair all apply as they do for the button.
                await StartFullAsync("repair");
                break;

            case NextAction.RepairOnly when next.Tool is RepairTool tool:
                await PrepareIfAllowedAsync(
                    RepairPlanner.Single(tool, RepairMode.Repair));
                break;
        }
    }

    [RelayCommand]
    private async Task RestartNowAsync()
    {
        // When the call returns false, the message tells the person that the repairs finish at the
        // next restart.
        if (!await _restart.ConfirmAndRestartAsync("to finish the repairs"))
        {
            Message = "Restart whenever you're ready. The repairs finish then.";
        }
    }

    /// <summary>Every path that runs a plan from a button goes through here, so a plan with a repair
    /// step never starts without the licence gate's yes; checks stay free.</summary>
    private async Task PrepareIfAllowedAsync(IReadOnlyList<RepairStep> plan)
    {
        if (await RepairAllowedAsync(plan))
        {
            await PrepareAsync(plan);
        }
    }

    /// <summary>Looks at the PC before a run. Warnings stop at the Issues stage so the person decides;
    /// notes alone don't, because every repair carries the restore-point note.</summary>
    private async Task PrepareAsync(IReadOnlyList<RepairStep> plan)
    {
        // Clears what the previous stage left behind: the message, the restart flag and the
        // earlier issues.
        Stage = RepairStage.Preparing;
        Message = null;
        HasPendingRestart = false;
        Issues.Clear();
        // The environment check runs on a background thread, so the Preparing stage can show while
        // it works.
        var environment = await Task.Run(_environment.Check);
        foreach (var issue in Preflight.Evaluate(environment, plan))
        {
            Issues.Add(issue);
        }

        // Only warnings pause the run; issues of any other severity are listed but the plan still
        // runs.
        if (Issues.Any(i => i.Severity == IssueSeverity.Warning))
        {
            _pendingPlan = plan;
            Stage = RepairStage.Issues;
            return;
        }

        await RunAsync(plan);
    }

    /// <summary>Puts a finished run on screen and keeps it: the last run, a repair paused for a restart
    /// (with the sign-in task when the box is ticked) and the activity timeline. A run that never
    /// started, because another was going, keeps nothing.</summary>
    private async Task ShowResultsAsync(IReadOnlyList<StepResult> results)
    {
        // Updates are stopped first, so a late progress post can't overwrite the final values
        // written next.
        _acceptUpdates = false;
        foreach (var result in results)
        {
            ShowFinal(result);
        }

        var now = _time.GetUtcNow();
        (Headline, Overall) = NextSteps.Summarize(results);
        Next.Clear();
        foreach (var next in NextSteps.For(results, RepairTrend.ForRun(results, _runner.DismCounts(), now)))
        {
            Next.Add(next);
        }

        // This returns before anything is saved, so LastRun, the pending repair and the timeline
        // stay untouched.
        if (results.Any(r => r.Outcome.AnotherRunActive))
        {
            Message = "Another Windows repair is already running, so nothing was started. Try again when it has finished.";
            return;
        }

        var run = LastRepairRun.From(results, Overall, now);
        _lastRun.Save(run);
        LastRun = run;
        // From returns an object only when the results hold a pause for a restart.
        if (PendingRepair.From(results, now) is { } pending)
        {
            _pendingStore.Save(pending);
            Pending = pending;
            HasPendingRestart = true;
            if (ReopenAfterRestart)
            {
                // Awaited, so the sign-in registration is queued and finished before the activity
                // is recorded.
                await ChangeSignInTaskAsync(_resumeAtSignIn.Schedule);
            }
        }

        _activity?.Record(
            run.Mode == RepairMode.Repair ? ActivityKind.WindowsRepair : ActivityKind.WindowsCheck,
            $"{run.Scope}: {Headline}");
        RefreshLastRun();
    }

    /// <summary>Drops the paused repair and the sign-in task that would have reopened it.</summary>
    private Task ForgetPendingCoreAsync()
    {
        // The stored copy is cleared before the in-memory state, so both agree once this returns.
        _pendingStore.Clear();
        Pending = null;
        PendingMessage = null;
        HasPendingRestart = false;
        RefreshLastRun();
        // The returned task completes after the cancellation has run behind any earlier queued
        // changes.
        return ChangeSignInTaskAsync(_resumeAtSignIn.Cancel);
    }

    /// <summary>The box takes effect at once while a repair waits for its restart.</summary>
    partial void OnReopenAfterRestartChanged(bool value)
    {
        // Without a paused repair, nothing is registered now; the box's value is read when the
        // next run pauses.
        if (HasPending)
        {
            _ = ChangeSignInTaskAsync(value ? _resumeAtSignIn.Schedule : _resumeAtSignIn.Cancel);
        }
    }
}
