using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.App.Controls;
using MaintenanceMachine.Core;
using MaintenanceMachine.App.Services;
using System.Collections.ObjectModel;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Printers;
using MaintenanceMachine.Core.Problems;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.Printers;

/// <summary>
/// Checking and Fixing count as busy. When the work ends, the stage goes to Results if there is a
/// report, and back to List if there is none.
/// </summary>
public enum PrintersStage
{
    List,
    Checking,
    Results,
    Fixing,
}

/// <summary>One printer on the list.</summary>
/// <param name="Printer">The printer as Windows reports it.</param>
/// <param name="State">Its state in plain words.</param>
/// <param name="Silent">How long a network printer hasn't answered, from the printer history; null while it answers.</param>
public sealed record PrinterRow(PrinterInfo Printer, string State, string? Silent);

/// <summary>A document waiting in the queue that isn't stuck: it goes only when the person ticks it.</summary>
public sealed class JobChoice(PrintJob job, string line)
{
    public PrintJob Job { get; } = job;

    public string Line { get; } = line;

    public bool IsSelected { get; set; }
}

/// <summary>
/// The Printers page: the printers Windows has, a check of one of them step by step, and the fixes for what the
/// check found. Checks are free; every change asks the licence gate first and goes into the activity log.
/// </summary>
/// <remarks>
/// The check runs on the page's own context, so each step's row changes where the page shows it; the Core sends the
/// slow Windows calls to the thread pool itself. Fixes run on the thread pool, reporting only to the tracker.
/// </remarks>
public sealed partial class PrintersViewModel : ObservableObject
{
    private readonly IPrinterSystem _system;
    private readonly PrinterFixRunner _fixes;
    private readonly IConfirmService _confirm;
    private readonly ILogger<PrintersViewModel> _logger;
    private readonly PrinterHistory _history;
    private readonly TimeProvider _time;
    private readonly IActivityLog? _activity;
    private readonly ILicenseGate? _licenseGate;
    private CancellationTokenSource? _cts;

    public PrintersViewModel(
        IPrinterSystem system,
        PrinterFixRunner fixes,
        IConfirmService confirm,
        ILogger<PrintersViewModel> logger,
        PrinterHistory? history = null,
        TimeProvider? time = null,
        IActivityLog? activity = null,
        ILicenseGate? licenseGate = null)
    {
        _system = system;
        _fixes = fixes;
        _confirm = confirm;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _activity = activity;
        _licenseGate = licenseGate;
        // Without the history Check my PC keeps, the page remembers nothing and writes no file.
        _history = history ?? new PrinterHistory(new NoHistory(), _time);
        // The rows are built once, one per diagnosis step. Each check resets them instead of
        // replacing them.
        Checks = new(PrinterDiagnosis.Steps.Select(check => new PrinterCheckItem(check)));
    }

    public ObservableCollection<PrinterRow> Printers { get; } = [];

    /// <summary>One row for each step of the check, in the order the check takes them.</summary>
    public ObservableCollection<PrinterCheckItem> Checks { get; }

    public ObservableCollection<JobChoice> OtherJobs { get; } = [];

    public IReadOnlyList<PrinterToolCard> Tools { get; } =
    [
        new(PrinterFix.StartSpooler, "When printing is switched off in Windows."),
        new(PrinterFix.RestartSpooler, "When the printer doesn't respond, or Windows says it's offline or in error."),
        new(PrinterFix.Resume, "When the printer is paused."),
        new(PrinterFix.RemoveStuckJobs, "When a stuck document holds up everything behind it."),
        new(PrinterFix.DeepClean, "When a stuck document won't go away any other way."),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsList), nameof(IsChecking), nameof(IsResults), nameof(IsFixing), nameof(IsBusy))]
    public partial PrintersStage Stage { get; private set; }

    public bool IsList => Stage == PrintersStage.List;

    public bool IsChecking => Stage == PrintersStage.Checking;

    public bool IsResults => Stage == PrintersStage.Results;

    public bool IsFixing => Stage == PrintersStage.Fixing;

    /// <summary>Checking or fixing: a spooler restart under way mustn't be cut off.</summary>
    public bool IsBusy => Stage is PrintersStage.Checking or PrintersStage.Fixing;

    [ObservableProperty] public partial ProgressTracker? Tracker { get; private set; }

    /// <summary>What the list says above the printers: printing is switched off, or there are none.</summary>
    [ObservableProperty] public partial string? ListNote { get; private set; }

    /// <summary>The printer being checked or fixed.</summary>
    [ObservableProperty] public partial string PrinterName { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFix), nameof(CanRemove), nameof(SuggestRemove), nameof(StuckLines), nameof(Advice))]
    public partial PrinterReport? Report { get; private set; }

    /// <summary>What each fix of the last run did, in order.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> Attempts { get; private set; } = [];

    /// <summary>Fix my printer has done what it can and a document is still stuck: the deep clean is next.</summary>
    [ObservableProperty] public partial bool OfferDeepClean { get; private set; }

    /// <summary>How long the checked printer hasn't answered, when it doesn't.</summary>
    [ObservableProperty] public partial string? Silent { get; private set; }

    /// <summary>The outcome of the last single action.</summary>
    [ObservableProperty] public partial string? Message { get; private set; }

    /// <summary>
    /// This runs the planner each time it is read. Views hear of a change only when Report changes.
    /// </summary>
    public bool CanFix => Report is { } report && PrinterFixPlanner.Plan(report).Count > 0;

    /// <summary>A network printer that doesn't answer can be removed; one silent for long enough is suggested.</summary>
    public bool CanRemove => Report?.Verdict == PrinterVerdict.Unreachable;

    /// <summary>
    /// This reads the history for the printer named at the time it is read, so PrinterName must
    /// already name the checked printer.
    /// </summary>
    public bool SuggestRemove => CanRemove && _history.IsOld(PrinterName);

    public IReadOnlyList<string> StuckLines =>
        Report?.StuckJobs.Select(job => PrinterText.JobLine(job, _time.GetUtcNow())).ToList() ?? [];

    public IReadOnlyList<string> Advice => Report?.Advice.Select(advice => advice.Text).ToList() ?? [];

    /// <summary>Lists the printers again; the page does so each time it shows the list.</summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Both Windows queries run off the page thread in one go. The collection is filled after
        // the await, back on the page's context.
        var (printers, spooler) = await Task.Run(() => (_system.Printers(), _system.Spooler()));
        Printers.Clear();
        foreach (var printer in printers)
        {
            Printers.Add(new PrinterRow(printer, PrinterClassifier.StateText(printer.State), _history.SilentText(printer.Name)));
        }

        // A stopped spooler outranks "no printers", so that note shows even when the list is
        // empty.
        ListNote = spooler != SpoolerState.Running
            ? PrinterText.Verdict(PrinterVerdict.SpoolerStopped, null).Headline + ". Check a printer to start it again."
            : printers.Count == 0 ? "No printers are installed." : null;
    }

    [RelayCommand]
    private Task CheckAsync(string printerName)
    {
        PrinterName = printerName;
        // The report is cleared so that a check which fails before reporting sends the page back
        // to the list rather than to stale results.
        Report = null;
        Attempts = [];
        OfferDeepClean = false;
        Message = null;
        return BusyAsync(PrintersStage.Checking, "Checking the printer", DiagnoseAsync);
    }

    [RelayCommand]
    private async Task FixMyPrinterAsync()
    {
        // The gate is asked before the busy stage starts, so a no leaves the page exactly as it
        // was.
        if (Report is not { } report || !await _licenseGate.AllowsAsync("Printers: Fix my printer"))
        {
            return;
        }

        await BusyAsync(PrintersStage.Fixing, "Fixing the printer", async (tracker, token) =>
        {
            // If the token is already cancelled, the run never starts and the page says
            // "Stopped.".
            var run = await Task.Run(() => _fixes.FixMyPrinterAsync(report, tracker, token), token);
            Attempts = run.Attempts.Select(a => $"{PrinterFixPlanner.Title(a.Fix)}: {a.Outcome.Summary}").ToList();
            OfferDeepClean = run.OfferDeepClean;
            // Nothing goes into the activity log when no fix was attempted.
            if (run.Attempts.Count > 0)
            {
                _activity?.Record(ActivityKind.PrinterFix, $"{PrinterName}: " + (run.FixedBy is { } fix
                    ? $"\"{PrinterFixPlanner.Title(fix)}\" fixed it."
                    : run.Final.Headline + "."));
            }

            Show(run.Final);
        });
    }

    /// <summary>One tool card. The deep clean removes every waiting document on every printer, so it asks first,
    /// in the words that explain it.</summary>
    [RelayCommand]
    private async Task RunToolAsync(string parameter)
    {
        // The parameter must name a PrinterFix member; an unknown name throws before the gate is
        // asked.
        var fix = Enum.Parse<PrinterFix>(parameter);
        var title = PrinterFixPlanner.Title(fix);
        // The licence comes first, then the confirmation. Only the deep clean asks the person,
        // because it empties every printer's queue.
        if (Report is not { } report || !await _licenseGate.AllowsAsync("Printers: " + title)
            || (fix == PrinterFix.DeepClean
                && !await _confirm.ConfirmAsync(title + "?", string.Join("\n\n", PrinterExplainer.For(fix).Select(s => s.Text)), title)))
        {
            return;
        }

        // The deep-clean offer is dropped once any tool runs; the check that follows may raise it
        // again.
        OfferDeepClean = false;
        await BusyAsync(PrintersStage.Fixing, title, async (tracker, token) =>
        {
            var outcome = await Task.Run(() => _fixes.ApplyAsync(fix, report, token), token);
            _activity?.Record(fix == PrinterFix.DeepClean ? ActivityKind.PrintQueueDeepClean : ActivityKind.PrinterFix,
                $"{PrinterName}: {title}: {outcome.Summary}");
            Attempts = [$"{title}: {outcome.Summary}"];
            // The printer is checked again so the results show its state after the tool ran, not
            // before.
            await DiagnoseAsync(tracker, token);
        });
    }

    /// <summary>Removes the waiting documents the person ticked, and only those.</summary>
    [RelayCommand]
    private async Task RemoveChosenAsync()
    {
        // The ids are taken before the gate is asked. If nothing is ticked, the gate is never
        // asked.
        var chosen = OtherJobs.Where(job => job.IsSelected).Select(job => job.Job.Id).ToList();
        if (chosen.Count == 0 || !await _licenseGate.AllowsAsync("Printers: Remove chosen documents"))
        {
            return;
        }

        await BusyAsync(PrintersStage.Fixing, "Removing the chosen documents", async (tracker, token) =>
        {
            var outcome = await _fixes.RemoveJobsAsync(PrinterName, chosen, token);
            _activity?.Record(ActivityKind.PrinterFix, $"{PrinterName}: chosen documents: {outcome.Summary}");
            Attempts = [outcome.Summary];
            await DiagnoseAsync(tracker, token);
        });
    }

    /// <summary>A test page changes nothing on the PC, so like a check it needs no licence.</summary>
    [RelayCommand]
    private async Task PrintTestPageAsync() => Message = (await _fixes.PrintTestPageAsync(PrinterName)).Summary;

    [RelayCommand]
    private async Task MakeDefaultAsync()
    {
        // Setting the default is a change, so it needs the licence; only a change that succeeded
        // is recorded.
        if (!await _licenseGate.AllowsAsync("Printers: Make default"))
        {
            return;
        }

        var outcome = await _fixes.SetDefaultAsync(PrinterName);
        if (outcome.Succeeded)
        {
            _activity?.Record(ActivityKind.PrinterFix, outcome.Summary);
        }

        Message = outcome.Summary;
    }

    /// <summary>Removes a printer that doesn't answer, once the person has said yes to the history's question.</summary>
    [RelayCommand]
    private async Task RemovePrinterAsync()
    {
        // The name is captured before any await, so the question and the removal are about the
        // same printer even if PrinterName changes meanwhile.
        var name = PrinterName;
        if (!await _licenseGate.AllowsAsync("Printers: Remove a printer"))
        {
            return;
        }

        var (title, body, yes, no) = _history.RemoveConfirmation(name);
        if (!await _confirm.ConfirmAsync(title, body, yes, no))
        {
            return;
        }

        var outcome = await _fixes.RemovePrinterAsync(name);
        if (outcome.Succeeded)
        {
            // The history entry is forgotten before going back, so the refreshed list shows no
            // silence text for the removed printer.
            _history.Forget(name);
            _activity?.Record(ActivityKind.PrinterRemoved, outcome.Summary);
            await BackAsync();
        }

        // This is set after BackAsync has cleared Message, so the outcome stays visible on the
        // list.
        Message = outcome.Summary;
    }

    [RelayCommand]
    private Task BackAsync()
    {
        Report = null;
        Message = null;
        Stage = PrintersStage.List;
        return RefreshAsync();
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>Runs the check of <see cref="PrinterName"/> and shows it; the history notes what it found.</summary>
    private async Task DiagnoseAsync(ProgressTracker tracker, CancellationToken token)
    {
        // Rows are reset so that steps this run never reaches don't keep the last run's results.
        foreach (var item in Checks)
        {
            (item.Status, item.Summary, item.Details) = (CheckStatus.Waiting, string.Empty, []);
        }

        var report = await new PrinterDiagnosis(_system, _time)
            .RunAsync(PrinterName, tracker, new InlineProgress<PrinterCheckUpdate>(OnCheck), token);
        // The history notes the report before Show, so the silence text reflects this check.
        _history.Note(report);
        Show(report);
    }

    private void OnCheck(PrinterCheckUpdate update)
    {
        // First throws if an update names a check without a row. Rows come from
        // PrinterDiagnosis.Steps, so every step has one.
        var item = Checks.First(c => c.Check == update.Check);
        item.Status = update.Status;
        // An update carrying only a status keeps the summary and details already shown.
        if (update.Result is { } result)
        {
            (item.Summary, item.Details) = (result.Summary, result.Details);
        }
    }

    private void Show(PrinterReport report)
    {
        Report = report;
        foreach (var result in report.Checks)
        {
            // The report's results are replayed through OnCheck, so the rows match the final
            // report even if a progress update never arrived.
            OnCheck(new PrinterCheckUpdate(result.Check, result.Status, result));
        }

        OtherJobs.Clear();
        foreach (var job in report.OtherJobs)
        {
            OtherJobs.Add(new JobChoice(job, PrinterText.JobLine(job, _time.GetUtcNow())));
        }

        Silent = report.Verdict == PrinterVerdict.Unreachable ? _history.SilentText(PrinterName) : null;
    }

    /// <summary>Shows the progress while the work runs, and then where things stand: a failure is said on the page.</summary>
    private async Task BusyAsync(PrintersStage stage, string first, Func<ProgressTracker, CancellationToken, Task> work)
    {
        // Disposed at the end of the method, after the finally block has nulled _cts, so Cancel
        // never reaches a disposed source.
        using var cts = _cts = new CancellationTokenSource();
        // The tracker is set before the stage, so the busy view has it when it appears.
        var tracker = Tracker = new ProgressTracker(first, _time);
        Stage = stage;
        try
        {
            await work(tracker, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is said on the page but not logged as an error.
            Message = "Stopped.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Printers: {Stage} of {Printer} failed", stage, PrinterName);
            Message = "Something went wrong: " + ex.Message;
        }
        finally
        {
            _cts = null;
            Tracker = null;
            // If the first check fails, Report is still null and the page returns to the list.
            Stage = Report is null ? PrintersStage.List : PrintersStage.Results;
        }
    }
}
