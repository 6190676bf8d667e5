/*
 * Drives the junk-cleanup screen through the stages Ready, Scanning, Review, Cleaning and Done. A
 * scan runs the scanner off the UI thread, wraps each category in a row, and subscribes to
 * selection changes so the review texts are recomputed. It then checks which required programs are
 * running before showing Review. Clean checks those programs again; if selected rows are blocked,
 * it shows a prompt with three choices: close and clean, stop in the background and clean, or
 * clean without closing. Otherwise it hands the selected, available categories to the executor and
 * builds the result rows and texts. _cts is replaced on each scan or clean, and IsClosingPrograms
 * disables the scan, clean and close commands while a close attempt runs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.Cleanup;

public sealed partial class CleanupViewModel : ObservableObject
{
    private readonly CleanupScanner _scanner;
    private readonly CleanupExecutor _executor;
    private readonly IProcessInspector _processes;
    /// <summary>
    /// Called again on every scan, so each scan works from a freshly obtained category list.
    /// </summary>
    private readonly Func<IReadOnlyList<CleanupCategory>> _catalog;
    private readonly ILogger<CleanupViewModel> _logger;
    /// <summary>
    /// Replaced by each scan and each clean run; Cancel signals only the most recently created
    /// source.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly IActivityLog? _activity;
    private readonly ILicenseGate? _licenseGate;

    public CleanupViewModel(CleanupScanner scanner, CleanupExecutor executor, IProcessInspector processes,
        Func<IReadOnlyList<CleanupCategory>> catalog, ILogger<CleanupViewModel> logger, IActivityLog? activity = null, ILicenseGate? licenseGate = null)
    {
        _activity = activity;
        _licenseGate = licenseGate;
        _scanner = scanner;
        _executor = executor;
        _processes = processes;
        _catalog = catalog;
        _logger = logger;
    }

    /// <summary>
    /// Rebuilt after each scan that is not cancelled, and emptied when a scan or clean run throws.
    /// </summary>
    public ObservableCollection<CleanupCategoryItem> Categories { get; } = new();

    public ObservableCollection<CleanupResultItem> Results { get; } = new();

    /// <summary>
    /// Setting Stage raises change notices for the four stage flags and re-evaluates whether
    /// ScanCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsBusy), nameof(IsReview), nameof(IsDone))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private CleanupStage stage = CleanupStage.Ready;

    public bool IsReady => Stage == CleanupStage.Ready;
    /// <summary>
    /// True in both working stages, which is what CanScan uses to block a second scan.
    /// </summary>
    public bool IsBusy => Stage is CleanupStage.Scanning or CleanupStage.Cleaning;
    public bool IsReview => Stage == CleanupStage.Review;
    public bool IsDone => Stage == CleanupStage.Done;

    [ObservableProperty] private ProgressTracker? tracker;
    [ObservableProperty] private string headline = string.Empty;
    [ObservableProperty] private string subline = string.Empty;
    /// <summary>
    /// Null means no error; any text, even empty, makes HasError true.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? errorText;
    public bool HasError => ErrorText is not null;

    [ObservableProperty] private bool anyBlocked;
    [ObservableProperty] private string blockedSummary = string.Empty;
    [ObservableProperty] private string blockedHint = string.Empty;

    private bool CanScan() => !IsBusy && !IsClosingPrograms;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // A fresh source per scan means a Cancel aimed at an earlier run does not stop this one.
        _cts = new CancellationTokenSource();
        Tracker = new ProgressTracker("Preparing scan");
        ErrorText = null;
        ShowClosePrompt = false;
        Stage = CleanupStage.Scanning;
        // The token and tracker are copied into locals so the background work keeps this scan's
        // instances even if the fields are replaced later.
        var token = _cts.Token;
        var tracker = Tracker;

        try
        {
            // Both the scan and the creation of the row objects run on a worker thread; only the
            // results come back to the caller.
            var (result, items) = await Task.Run(() =>
            {
                var scan = _scanner.Scan(_catalog(), tracker, token);
                // A cancelled scan produces no rows, so the rows from the previous scan are kept.
                var rows = scan.WasCancelled
                    ? new List<CleanupCategoryItem>()
                    : scan.Categories.Select(c => new CleanupCategoryItem(c)).ToList();
                return (scan, rows);
            });

            _logger.LogInformation(
                "Cleanup scan: {Bytes} bytes in {Count} items removable across {Categories} categories (cancelled: {Cancelled})",
                result.RemovableBytes, result.RemovableCount, result.Categories.Count, result.WasCancelled);
            // Categories the scanner marks unavailable are still part of the result; they are only
            // logged here, with their root folders.
            foreach (var unavailable in result.Categories.Select(c => c.Category).Where(c => !c.IsAvailable))
            {
                _logger.LogWarning("Cleanup category {Category} not offered: its folder is not safe to clean ({Folders})",
                    unavailable.Id, string.Join(", ", unavailable.Locations.Select(l => l.Root)));
            }

            // After a cancelled scan the screen returns to Ready and Categories still holds
            // whatever the last completed scan left in it.
            if (result.WasCancelled)
            {
                Stage = CleanupStage.Ready;
                return;
            }

            Categories.Clear();
            foreach (var item in items)
            {
                // Each row gets its own handler, so ticking or unticking a category immediately
                // refreshes the headline, subline and blocked texts.
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CleanupCategoryItem.IsSelected))
                    {
                        UpdateReviewSummary();
                    }
                };
                Categories.Add(item);
            }

            // Running-program checks happen before the Review stage is shown, so blocked rows
            // already carry their text when the list first appears.
            await RecheckProgramsAsync();
            Stage = CleanupStage.Review;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleanup scan failed");
            // Cleared so that rows from an earlier scan are not mistaken for the result of the
            // failed one.
            Categories.Clear();
            ErrorText = ScanFailedText;
            Stage = CleanupStage.Ready;
        }
    }

    public const string ScanFailedText =
        "The scan stopped because of an unexpected problem, and nothing was changed. Please try again.";

    public const string CleanFailedText =
        "Cleaning stopped because of an unexpected problem. Some files may already have been removed. Scan again to see what is left.";

    /// <summary>
    /// Bound as the Check again command and also called from the scan, from Clean, and after every
    /// close attempt.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCloseProgramsAndClean))]
    private async Task RecheckProgramsAsync()
    {
        // Only rows whose category names programs that must be closed are checked; other rows keep
        // their current BlockedText.
        var rows = Categories.Where(c => c.Category.RequiresClosed.Count > 0).ToList();

        // The process checks run off the UI thread, and the results are written back to the rows
        // afterwards on the caller's context.
        var texts = await Task.Run(() => rows.Select(row => BlockedText(row.Category)).ToList());

        for (var i = 0; i < rows.Count; i++)
        {
            // Index i lines up with rows because Select keeps the order of its source.
            rows[i].BlockedText = texts[i];
        }

        UpdateReviewSummary();
    }

    /// <summary>
    /// Shared by the normal close and the background-only stop.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = ProgramCloser.Timeout;

    /// <summary>
    /// Returns null when none of the listed processes is running, the close-program reason when one
    /// is, and a could-not-check reason if the inspector throws.
    /// </summary>
    private string? BlockedText(CleanupCategory category)
    {
        // The text names RequiresClosedName when set, otherwise the category's own name.
        var program = category.RequiresClosedName ?? category.Name;

        try
        {
            return _processes.IsAnyRunning(category.RequiresClosed)
                ? CleanupReasons.CloseProgram(program)
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check whether {Program} is running", program);
            return CleanupReasons.CouldNotCheckProgram(program);
        }
    }

    /// <summary>
    /// At least one selected row with junk is needed, and nothing may be closing at the time.
    /// </summary>
    private bool CanClean() =>
        Categories.Any(c => c.IsSelected && c.HasJunk) && !IsClosingPrograms;

    [ObservableProperty] private bool showClosePrompt;
    [ObservableProperty] private string closePromptTitle = string.Empty;
    [ObservableProperty] private string closePromptText = string.Empty;

    /// <summary>
    /// Toggling this flag re-evaluates five commands, so every button that could start a scan, a
    /// clean or another close attempt is disabled while programs are being closed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand), nameof(CloseProgramsAndCleanCommand),
        nameof(StopBackgroundAndCleanCommand), nameof(ScanCommand), nameof(RecheckProgramsCommand))]
    private bool isClosingPrograms;

    [ObservableProperty] private bool offerBackgroundStop;
    [ObservableProperty] private string stopBackgroundLabel = string.Empty;
    [ObservableProperty] private string cleanWithoutLabel = "Clean without closing them";

    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync()
    {
        // If the gate refuses, nothing is rechecked or cleaned.
        if (!await _licenseGate.AllowsAsync("Junk cleanup: Clean"))
        {
            return;
        }

        // The list may have been scanned some time ago, so look again before
        // acting on it rather than trusting the state from the last scan.
        await RecheckProgramsAsync();

        // Only selected rows that have junk and are blocked trigger the prompt; blocked rows with
        // nothing to remove are ignored.
        var blocked = BlockedSelection();

        if (blocked.Count > 0)
        {
            // Names are deduplicated because several categories can depend on the same program.
            var names = JoinNames(blocked.Select(c => c.Category.RequiresClosedName ?? c.Name).Distinct().ToList());
            // The size in the title is the removable bytes of the blocked rows only, which is what
            // closing the programs would add.
            var size = ByteSize.Format(blocked.Sum(c => c.Scan.RemovableBytes));
            // The background-stop choice is never offered on the first prompt; only
            // AfterCloseAttemptAsync turns it on.
            OfferBackgroundStop = false;
            CleanWithoutLabel = "Clean without closing " + names;
            ClosePromptTitle = $"Close {names} to clean {size} more?";
            ClosePromptText = $"{names} must be closed before {(blocked.Count == 1 ? "its" : "their")} files can be " +
                              "cleaned. Maintenance Machine closes each window the normal way, just like clicking the X, " +
                              "then stops anything left running in the background. Save anything you're working on in them first.";
            ShowClosePrompt = true;
            return;
        }

        // Reached only when nothing selected is blocked, so cleaning starts without a prompt.
        await RunCleanAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCloseProgramsAndClean))]
    private async Task CloseProgramsAndCleanAsync()
    {
        if (!await _licenseGate.AllowsAsync("Junk cleanup: Close and clean"))
        {
            return;
        }

        var blocked = BlockedSelection();
        // Several categories can list the same process, so names are merged case-insensitively.
        var processNames = blocked.SelectMany(c => c.Category.RequiresClosed).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Set before the prompt text changes; the finally block clears it again even if closing
        // throws.
        IsClosingPrograms = true;
        ClosePromptText = "Closing… this usually takes a few seconds, and at most about half a minute.";

        bool closed;
        try
        {
            closed = await Task.Run(() => ProgramCloser.CloseNormally(_processes, processNames, CloseTimeout));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Closing {Programs} failed", string.Join(", ", processNames));
            // A failure counts as not closed; the next step relies on a fresh check of the
            // programs either way.
            closed = false;
        }
        finally
        {
            IsClosingPrograms = false;
        }

        _logger.LogInformation("Asked {Programs} to close: {Result}", string.Join(", ", processNames),
            closed ? "closed" : "still running");

        await AfterCloseAttemptAsync();
    }

    /// <summary>
    /// Stop only what is left of the processes, for programs that keep running after their windows close.
    /// Nothing is asked to save, so this is taken only once the windows are known to be gone.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCloseProgramsAndClean))]
    private async Task StopBackgroundAndCleanAsync()
    {
        if (!await _licenseGate.AllowsAsync("Junk cleanup: Stop in the background and clean"))
        {
            return;
        }

        var processNames = BlockedSelection()
            .SelectMany(c => c.Category.RequiresClosed)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        IsClosingPrograms = true;
        ClosePromptText = "Stopping background processes…";

        bool stopped;
        try
        {
            // StopBackgroundOnly gets the same deduplicated process list and timeout as the normal
            // close.
            stopped = await Task.Run(() => _processes.StopBackgroundOnly(processNames, CloseTimeout));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stopping background {Programs} failed", string.Join(", ", processNames));
            stopped = false;
        }
        finally
        {
            IsClosingPrograms = false;
        }

        _logger.LogInformation("Stopped background-only {Programs} at the user's request: {Result}",
            string.Join(", ", processNames), stopped ? "stopped" : "still running");

        await AfterCloseAttemptAsync();
    }

    /// <summary>
    /// Once the user has asked the programs to close, take another look before proceeding:
    /// a program that was running in the background at scan time may have genuinely closed
    /// in the meantime, and proceeding straight away then is better than insisting on the
    /// second click. Anything that still has windows, or is still running in the background
    /// only, gets its own next step instead.
    /// </summary>
    private async Task AfterCloseAttemptAsync()
    {
        // The rows' blocked state is refreshed first, because BlockedSelection reads it.
        await RecheckProgramsAsync();

        var stillBlocked = BlockedSelection();

        // When nothing is blocked any more, the prompt is hidden and cleaning starts with no
        // second click.
        if (stillBlocked.Count == 0)
        {
            ShowClosePrompt = false;
            OfferBackgroundStop = false;
            await RunCleanAsync();
            return;
        }

        var programNames = stillBlocked.Select(c => c.Category.RequiresClosedName ?? c.Name).Distinct().ToList();
        var name = JoinNames(programNames);
        var verb = programNames.Count == 1 ? "is" : "are";

        CleanWithoutLabel = "Clean without closing " + name;

        var processNames = stillBlocked.SelectMany(c => c.Category.RequiresClosed).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The window check runs off the UI thread; a failed check counts as visible windows.
        var hasWindows = await Task.Run(() => HasVisibleWindows(processNames));

        // Visible windows mean a close was refused or is waiting on a dialog, so background stop
        // is not offered and the user is asked to deal with the window.
        if (hasWindows)
        {
            OfferBackgroundStop = false;
            ClosePromptTitle = name + " " + verb + " still open";
            ClosePromptText = "A window didn't close — it may be asking you something, like whether to close all tabs. " +
                              "Answer it or close the window yourself, then click Close and clean again.";
            return;
        }

        // No visible windows but still running: only now is the stop-in-the-background choice
        // shown, with a label naming the programs.
        OfferBackgroundStop = true;
        StopBackgroundLabel = "Stop " + name + " in the background and clean";
        ClosePromptTitle = name + " " + verb + " still running in the background";
        ClosePromptText = $"All of {(programNames.Count == 1 ? "its" : "their")} windows are closed, but {name} keeps " +
                          $"running in the background so it can start faster (Microsoft calls this Startup boost). " +
                          $"There are no open tabs or unsaved work, so it is safe to stop. {name} starts normally next time you open it.";
    }

    private bool CanCloseProgramsAndClean() => !IsClosingPrograms;

    /// <summary>
    /// Returns true when the inspector throws, so a failed check leads to the still-open prompt
    /// instead of the offer to stop processes without asking them to save.
    /// </summary>
    private bool HasVisibleWindows(IReadOnlyList<string> processNames)
    {
        try
        {
            return _processes.HasVisibleWindows(processNames);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not check the windows of {Programs}", string.Join(", ", processNames));
            return true;
        }
    }

    /// <summary>
    /// Cleans with blocked rows still selected; their files that are in use are skipped and
    /// reported in the results.
    /// </summary>
    [RelayCommand]
    private async Task CleanWithoutProgramsAsync()
    {
        if (!await _licenseGate.AllowsAsync("Junk cleanup: Clean without closing"))
        {
            return;
        }

        ShowClosePrompt = false;
        await RunCleanAsync();
    }

    [RelayCommand]
    private void DismissClosePrompt() => ShowClosePrompt = false;

    /// <summary>
    /// The same filter CleanAsync and AfterCloseAttemptAsync use to decide whether a prompt is
    /// needed.
    /// </summary>
    private List<CleanupCategoryItem> BlockedSelection() =>
        Categories.Where(c => c.IsSelected && c.HasJunk && c.IsBlocked).ToList();

    private async Task RunCleanAsync()
    {
        // Selection ignores blocked state and keeps only available categories, so blocked rows are
        // still passed to the executor.
        var selected = Categories.Where(c => c.IsSelected && c.IsAvailable).Select(c => c.Scan).ToList();
        // With nothing to clean the method returns before creating a token or changing the stage,
        // so the screen stays where it was.
        if (selected.Count == 0)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        Tracker = new ProgressTracker("Preparing to clean");
        Stage = CleanupStage.Cleaning;
        var token = _cts.Token;
        var tracker = Tracker;

        CleanupRunResult result;
        try
        {
            // The selected scans are wrapped as a scan result that is not cancelled, so the
            // executor sees only the rows the user chose.
            result = await Task.Run(() =>
                _executor.Clean(new CleanupScanResult(selected, false), tracker, token));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cleanup run failed");
            // After a failed run the old rows may describe files that are already gone, so they
            // are dropped and a new scan is needed.
            Categories.Clear();
            ErrorText = CleanFailedText;
            Stage = CleanupStage.Ready;
            return;
        }

        // Activity is recorded only when something was freed; a failure to record is logged and
        // does not affect the run.
        if (result.FreedBytes > 0)
        {
            try
            {
                _activity?.Record(ActivityKind.JunkCleanup, $"Freed {ByteSize.Format(result.FreedBytes)} ({Count(result.RemovedCount, "file", "files")}).");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not record the cleanup in the activity history");
            }
        }

        _logger.LogInformation(
            "Cleanup run: freed {Bytes} bytes, removed {Removed}, skipped {Skipped}, failed {Failed}, cancelled {Cancelled}",
            result.FreedBytes, result.RemovedCount, result.SkippedCount, result.FailedCount, result.WasCancelled);
        // At most 200 failed items are logged, which keeps the log bounded on very large runs.
        foreach (var item in result.Categories.SelectMany(c => c.Report.Items)
                     .Where(i => i.Outcome == Core.Results.ItemOutcome.Failed).Take(200))
        {
            _logger.LogWarning("Could not remove {Path}: {Reason}", item.Item, item.Reason);
        }

        Results.Clear();
        foreach (var category in result.Categories)
        {
            Results.Add(new CleanupResultItem(category));
        }

        Headline = result.WasCancelled
            ? "Cleaning cancelled — " + ByteSize.Format(result.FreedBytes) + " freed before stopping"
            : "Freed " + ByteSize.Format(result.FreedBytes);

        // A category that was blocked and ran anyway can only say "in use" about its own folder.
        // The folder it could not reach was a program's, so name the program instead.
        var heldByClosedPrograms = result.Categories
            .Where(c => c.Category.RequiresClosed.Count > 0 &&
                        c.Report.Items.Any(i => i.Reason == CleanupReasons.CloseProgram(c.Category.BlockingProgram)))
            .ToList();

        // Only skipped items whose reason is exactly the close-program text for that category's
        // blocking program are counted as held.
        var heldBytes = heldByClosedPrograms.Sum(c => c.Report.Items
            .Where(i => i.Outcome == Core.Results.ItemOutcome.Skipped && i.Reason == CleanupReasons.CloseProgram(c.Category.BlockingProgram))
            .Sum(i => i.Bytes));
        // These program names fill the held-bytes sentence of the subline.
        var heldPrograms = heldByClosedPrograms.Select(c => c.Category.RequiresClosedName ?? c.Category.Name).Distinct().ToList();

        // The arms are tried in order: bytes held by open programs win, then any skipped or failed
        // items, then the fully cleaned message, so held files are never reported as generic
        // leftovers.
        Subline = result switch
        {
            _ when heldBytes > 0 => $"{Count(result.RemovedCount, "item", "items")} removed. " +
                                    $"{ByteSize.Format(heldBytes)} was left because {JoinNames(heldPrograms)} {(heldPrograms.Count == 1 ? "was" : "were")} open — " +
                                    $"close {(heldPrograms.Count == 1 ? "it" : "them")} and clean again to finish.",
            _ when result.SkippedCount + result.FailedCount != 0 => $"{Count(result.RemovedCount, "item", "items")} removed. " +
                            $"{Count(result.SkippedCount + result.FailedCount, "was", "were")} left in place — the reasons are listed below.",
            _ => Count(result.RemovedCount, "item", "items") + " removed. Everything selected was cleaned."
        };
        // Done is set only after Results and both texts are filled in.
        Stage = CleanupStage.Done;
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    private static string Count(int count, string singular, string plural) => Plural.Count(count, singular, plural);

    private static string JoinNames(IReadOnlyList<string> names) => OpenProgramsChoice.JoinNames(names);

    /// <summary>
    /// Example: selected rows of 300 MB that are not blocked plus a blocked row of 200 MB with junk
    /// give a headline for 300 MB and an Another 200 MB line naming the program.
    /// </summary>
    private void UpdateReviewSummary()
    {
        var selected = Categories.Where(c => c.IsSelected).ToList();
        var blocked = selected.Where(c => c.IsBlocked && c.HasJunk).ToList();
        var blockedProgramNames = blocked.Select(c => c.Category.RequiresClosedName ?? c.Name).Distinct().ToList();
        // Available bytes count every selected row that is not blocked, whether or not it has
        // junk.
        var available = selected.Where(c => !c.IsBlocked).Sum(c => c.Scan.RemovableBytes);
        var blockedBytes = blocked.Sum(c => c.Scan.RemovableBytes);

        Headline = available == 0 ? "Nothing to clean right now" : ByteSize.Format(available) + " can be removed";

        // Order matters: (0, > 0) must be tested before (0, _), and an available total of 0 with
        // blocked bytes of 0 falls to the nothing-found text.
        Subline = (available, blockedBytes) switch
        {
            (0, > 0) => $"{ByteSize.Format(blockedBytes)} is waiting for {JoinNames(blockedProgramNames)} to close.",
            (0, _) => "Nothing removable was found in the selected categories.",
            (_, > 0) => $"Another {ByteSize.Format(blockedBytes)} is waiting for {JoinNames(blockedProgramNames)} to close. " +
                        "Nothing is deleted until you click Clean.",
            _ => "Review the categories below. Nothing is deleted until you click Clean."
        };

        // Driven by program names, so blocked rows without junk do not raise the warning.
        AnyBlocked = blockedProgramNames.Count > 0;
        BlockedSummary = blockedProgramNames.Count switch
        {
            0 => string.Empty,
            1 => blockedProgramNames[0] + " is open.",
            _ => JoinNames(blockedProgramNames) + " are open."
        };
        // The plural wording is used only for two or more programs; zero and one both get the
        // singular text.
        BlockedHint = blockedProgramNames.Count > 1
            ? "Clean can close them for you first, or close them yourself and click Check again. " +
              "If they stay open, their files are left in place and everything else is still cleaned."
            : "Clean can close it for you first, or close it yourself and click Check again. " +
              "If it stays open, its files are left in place and everything else is still cleaned.";

        // CanClean depends on row selection, which raises no notice on this object, so the Clean
        // button's state is refreshed here.
        CleanCommand.NotifyCanExecuteChanged();
    }
}
