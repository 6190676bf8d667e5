using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.HealthCheck;

public enum HealthStage
{
    Ready,
    Checking,
    Summary,
    Applying,
    Report,
}

/// <summary>
/// Check my PC, on the home page: one check over every area at once, each row filling in as its area answers; then
/// the fixes it offers, ticked as suggested and in their own words; then what the ticked ones did, with the areas
/// they touched checked again. Checks are free; fixes ask the licence gate first. Each check and each fix that worked
/// goes into the activity log, where Problem history reads the last check from.
/// </summary>
public sealed partial class HealthCheckViewModel : ObservableObject
{
    private readonly HealthCheckRunner _runner;
    private readonly IRestartService _restart;
    private readonly IConfirmService _confirm;
    private readonly ILogger<HealthCheckViewModel> _logger;
    private readonly IActivityLog? _activity;
    private readonly ILicenseGate? _licenseGate;
    private CancellationTokenSource? _cts;
    private bool _acceptUpdates;

    public HealthCheckViewModel(
        HealthCheckRunner runner,
        IRestartService restart,
        IConfirmService confirm,
        ILogger<HealthCheckViewModel> logger,
        IActivityLog? activity = null,
        ILicenseGate? licenseGate = null)
    {
        _runner = runner;
        _restart = restart;
        _confirm = confirm;
        _logger = logger;
        _activity = activity;
        _licenseGate = licenseGate;
        // One row per area the runner has; Row() relies on finding each area here.
        foreach (var area in runner.Areas)
        {
            Areas.Add(new AreaRow(area));
        }
    }

    /// <summary>One row per area, in area order, from the moment the page opens.</summary>
    public ObservableCollection<AreaRow> Areas { get; } = [];

    /// <summary>What the last check offers to do, each ticked as its area suggests.</summary>
    public ObservableCollection<FixRow> Fixes { get; } = [];

    /// <summary>How each ticked fix ended, in the order they ran.</summary>
    public ObservableCollection<ApplyResult> Results { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsChecking), nameof(IsSummary), nameof(IsApplying), nameof(IsReport), nameof(IsBusy))]
    public partial HealthStage Stage { get; private set; }

    public bool IsReady => Stage == HealthStage.Ready;

    public bool IsChecking => Stage == HealthStage.Checking;

    public bool IsSummary => Stage == HealthStage.Summary;

    public bool IsApplying => Stage == HealthStage.Applying;

    public bool IsReport => Stage == HealthStage.Report;

    /// <summary>Checking or applying: the window counts Check my PC among the tools at work.</summary>
    public bool IsBusy => Stage is HealthStage.Checking or HealthStage.Applying;

    /// <summary>"Also check Windows files": the deep check, which runs Windows' own file checks and takes minutes.</summary>
    [ObservableProperty]
    public partial bool AlsoCheckWindowsFiles { get; set; }

    [ObservableProperty]
    public partial ProgressTracker? Tracker { get; private set; }

    [ObservableProperty]
    public partial string Headline { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string? Message { get; private set; }

    /// <summary>A fix, or the person, asked for a restart; it is asked once at the end and offered until then.</summary>
    [ObservableProperty]
    public partial bool NeedsRestart { get; private set; }

    [RelayCommand]
    private async Task CheckAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // The tick is read once, so changing it mid-check doesn't change what this check runs or
        // records.
        var deep = AlsoCheckWindowsFiles;
        // A new source for each run; Cancel always stops the latest one.
        _cts = new CancellationTokenSource();
        foreach (var row in Areas)
        {
            row.Reset();
        }

        Fixes.Clear();
        Results.Clear();
        (Message, NeedsRestart) = (null, false);
        var tracker = Tracker = new ProgressTracker("Starting the check");
        Stage = HealthStage.Checking;

        // Area rows change on the UI thread when there is one; otherwise they change inline.
        _acceptUpdates = true;
        // Progress<T> posts each update to the context captured here, so updates can land after
        // the runner returns; _acceptUpdates drops those.
        IProgress<AreaUpdate> updates = SynchronizationContext.Current is not null
            ? new Progress<AreaUpdate>(OnAreaUpdate)
            : new InlineProgress<AreaUpdate>(OnAreaUpdate);
        try
        {
            var report = await _runner.CheckAsync(deep, tracker, updates, _cts.Token);
            // Updates are stopped before the final results are written, so a late posted update
            // can't overwrite an area's answer.
            _acceptUpdates = false;
            foreach (var result in report.Areas)
            {
                // Areas without a row are skipped.
                Row(result.Area)?.Show(result);
            }

            foreach (var fix in report.Areas.SelectMany(a => a.Fixes))
            {
                Fixes.Add(new FixRow(fix));
            }

            Headline = Summarize(report.Areas);
            _activity?.Record(ActivityKind.CheckMyPc, (deep ? "Check my PC, with Windows files: " : "Check my PC: ") + Headline);
            Stage = HealthStage.Summary;
        }
        catch (OperationCanceledException)
        {
            Message = "The check was stopped. Nothing was changed.";
            Stage = HealthStage.Ready;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Check my PC failed");
            Message = "The check stopped unexpectedly: " + ex.Message;
            Stage = HealthStage.Ready;
        }
        finally
        {
            // Also covers the failure paths, where the line above never ran.
            _acceptUpdates = false;
        }
    }

    /// <summary>
    /// Runs the ticked fixes in the runner's order, once the licence gate says yes; a restart alone changes nothing
    /// until the person agrees to it, so it needs no licence.
    /// </summary>
    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Fix reads each row's open-programs choice, so the fix that runs matches the wording that
        // was ticked.
        var chosen = Fixes.Where(f => f.IsSelected).Select(f => f.Fix).ToList();
        if (IsBusy || chosen.Count == 0)
        {
            return;
        }

        // A selection of only restarts skips the licence gate.
        if (chosen.Any(f => f.Kind != HealthFixKind.Restart) && !await _licenseGate.AllowsAsync("Check my PC: fix"))
        {
            return;
        }

        _cts = new CancellationTokenSource();
        var tracker = Tracker = new ProgressTracker("Starting the fixes");
        Message = null;
        Results.Clear();
        Stage = HealthStage.Applying;
        try
        {
            var applied = await _runner.ApplyAsync(chosen, tracker, _cts.Token);
            foreach (var result in applied.Results)
            {
                Results.Add(result);
                // Only fixes that finished and have an activity kind are logged; Restart maps to
                // none.
                if (result.Status == ApplyStatus.Done && Logged(result.Fix.Kind) is { } kind)
                {
                    _activity?.Record(kind, $"{result.Fix.Title}: {result.Summary}");
                }
            }

            // The areas the fixes touched were checked again; their rows show the new answers.
            foreach (var after in applied.After)
            {
                Row(after.Area)?.Show(after);
            }

            var done = applied.Results.Count(r => r.Status == ApplyStatus.Done);
            // Example: three fixes run and two finish Done, giving "2 of 3 fixes done."
            Headline = applied.Results.Count == 0 ? "Nothing else to do." : $"{done} of {applied.Results.Count} fixes done.";
            NeedsRestart = applied.NeedsRestart;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Check my PC fixes failed");
            Message = "The fixes stopped unexpectedly: " + ex.Message;
        }
        finally
        {
            // The report stage shows even after a failure, alongside the message.
            Stage = HealthStage.Report;
        }

        // The restart is offered only after the report is on screen.
        if (NeedsRestart)
        {
            await RestartNowAsync();
        }
    }

    [RelayCommand]
    private async Task RestartNowAsync()
    {
        // Declining leaves NeedsRestart set, so the restart stays offered.
        if (!await _restart.ConfirmAndRestartAsync("to finish the fixes"))
        {
            Message = "Restart whenever you're ready. The fixes finish then.";
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Back()
    {
        Message = null;
        // Rows, fixes and results stay as they were until the next check.
        Stage = HealthStage.Ready;
    }

    /// <summary>Leaves a printer out of every check from now on, and looks at the printers again without it.</summary>
    [RelayCommand]
    private Task IgnorePrinterAsync(AreaItem item)
    {
        // Does nothing for an item that isn't a printer, or when the runner has no printers area
        // of that type.
        if (IsBusy || Printers is not { } printers || item.PrinterName is not { } name)
        {
            return Task.CompletedTask;
        }

        printers.Ignore(name);
        return RecheckPrintersAsync();
    }

    /// <summary>Removes a printer that no longer answers: a change to the PC, so the licence gate asks first, then
    /// the person is asked in the Core's words.</summary>
    [RelayCommand]
    private async Task RemovePrinterAsync(AreaItem item)
    {
        if (IsBusy || Printers is not { } printers || item.PrinterName is not { } name
            || !await _licenseGate.AllowsAsync("Check my PC: remove a printer"))
        {
            return;
        }

        var (title, body, yes, no) = printers.RemoveConfirmation(name);
        if (!await _confirm.ConfirmAsync(title, body, yes, no))
        {
            return;
        }

        // The summary is shown whether or not the removal worked; only a success is logged.
        var outcome = await printers.RemoveAsync(name);
        if (outcome.Succeeded)
        {
            _activity?.Record(ActivityKind.PrinterRemoved, outcome.Summary);
        }

        Message = outcome.Summary;
        await RecheckPrintersAsync();
    }

    private PrintersArea? Printers => _runner.Areas.Contains(HealthArea.Printers) ? _runner.For(HealthArea.Printers) as PrintersArea : null;

    /// <summary>The printers' row, the headline and the fixes again, once one was ignored or removed.</summary>
    private async Task RecheckPrintersAsync()
    {
        var result = await _runner.RecheckAsync(HealthArea.Printers);
        Row(HealthArea.Printers)?.Show(result);
        // The headline counts every area that has answered, not just the printers.
        Headline = Summarize(Areas.Select(a => a.Result).OfType<AreaResult>().ToList());
        // Copied to a list first, because the collection can't change while it is being
        // enumerated. The replacement printer fixes start with their default ticks.
        foreach (var stale in Fixes.Where(f => f.Fix.Area == HealthArea.Printers).ToList())
        {
            Fixes.Remove(stale);
        }

        foreach (var fix in result.Fixes)
        {
            Fixes.Add(new FixRow(fix));
        }
    }

    private void OnAreaUpdate(AreaUpdate update)
    {
        // Narration that arrives after its area's answer, or after the check, is dropped: it would put the row back
        // to checking.
        if (_acceptUpdates && Row(update.Area) is { } row && (update.Result is not null || row.Result is null))
        {
            row.Show(update);
        }
    }

    private AreaRow? Row(HealthArea area) => Areas.FirstOrDefault(r => r.Area == area);

    /// <summary>What the activity log files a fix under, as the tool pages file the same fix.</summary>
    private static ActivityKind? Logged(HealthFixKind kind) => kind switch
    {
        HealthFixKind.CleanJunk => ActivityKind.JunkCleanup,
        HealthFixKind.FixPrinter => ActivityKind.PrinterFix,
        HealthFixKind.FixNetwork => ActivityKind.NetworkFix,
        HealthFixKind.RepairWindows => ActivityKind.WindowsRepair,
        _ => null,
    };

    /// <summary>The check in one line: how many areas need something, and how many couldn't be checked.</summary>
    private static string Summarize(IReadOnlyList<AreaResult> areas)
    {
        // NeedsAttention and ActNow both count as trouble. With exactly one such area the verb is
        // "needs", otherwise "need".
        var trouble = areas.Count(a => a.Status is AreaStatus.NeedsAttention or AreaStatus.ActNow);
        var unknown = areas.Count(a => a.Status == AreaStatus.CouldNotCheck);
        var text = trouble == 0
            ? "Nothing needs attention."
            : Plural.Count(trouble, "area") + (trouble == 1 ? " needs" : " need") + " attention.";
        // The count of areas that couldn't be checked is added only when it isn't zero.
        return unknown == 0 ? text : text + $" {Plural.Count(unknown, "area")} couldn't be checked.";
    }
}
