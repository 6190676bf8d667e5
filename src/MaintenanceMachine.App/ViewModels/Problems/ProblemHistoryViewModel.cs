using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.Problems;

/// <summary>
/// The Problem history page: what Windows recorded in the last 30 days, grouped into findings with plain words and
/// advice, whether a fix made by this app helped, and a timeline.
/// </summary>
/// <remarks>
/// Read afresh on every visit, as the logs keep filling. The page is honest about what it could not see: logs that
/// could not be read and logs that don't reach back the whole month are said, so an empty list is not taken for a
/// healthy PC.
/// </remarks>
public sealed partial class ProblemHistoryViewModel : ObservableObject
{
    private readonly IEventSource _events;
    private readonly IActivityLog _activity;
    private readonly ILogger<ProblemHistoryViewModel> _logger;

    public ProblemHistoryViewModel(IEventSource events, IActivityLog activity, ILogger<ProblemHistoryViewModel> logger)
    {
        _events = events;
        _activity = activity;
        _logger = logger;
    }

    /// <summary>Worst first.</summary>
    public ObservableCollection<FindingRow> Findings { get; } = [];

    /// <summary>Problems a row per day, the app's own fixes, restarts, updates and start-up checks, newest first.</summary>
    public ObservableCollection<TimelineEntry> Timeline { get; } = [];

    /// <summary>How the page's answers are worked out.</summary>
    public IReadOnlyList<ExplanationSection> Explanation { get; } = ProblemText.Explain();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    public partial bool HasLoaded { get; private set; }

    [ObservableProperty]
    public partial string Summary { get; private set; } = string.Empty;

    /// <summary>What the page could not see: logs not read, or a log that starts within the month. Null when it saw it all.</summary>
    [ObservableProperty]
    public partial string? Coverage { get; private set; }

    /// <summary>What "New" on a finding is measured from: the last Check my PC run. Null when there has been none.</summary>
    [ObservableProperty]
    public partial string? NewSince { get; private set; }

    /// <summary>Called each time the page is shown; a read already under way is not started again.</summary>
    public Task LoadAsync() => IsBusy ? Task.CompletedTask : RefreshAsync();

    /// <summary>
    /// NotifyCanExecuteChangedFor on IsBusy disables the command while a read runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Off the screen thread: the event log API takes seconds over a month of System and Application logs.
            var month = await Task.Run(() => ProblemMonth.Read(_events, _activity, DateTimeOffset.Now));
            var (report, read) = (month.Report, month.Logs);

            Findings.Clear();
            foreach (var finding in report.Findings)
            {
                Findings.Add(new FindingRow(finding));
            }

            Timeline.Clear();
            foreach (var entry in report.Timeline)
            {
                Timeline.Add(entry);
            }

            Summary = month.Summary;
            Coverage = CoverageText(read, report.OldestEntry);
            NewSince = report.LastCheck is { } check ? $"\"New\" means since your last Check my PC on {ProblemAnalysis.Day(check)}." : null;

            _logger.LogInformation("Problem history: {Findings} findings from {Events} events, {Failed} of {Queries} queries failed",
                report.Findings.Count, read.Events.Count, read.FailedQueries, read.Queries);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The activity log file could not be opened.
            _logger.LogError(ex, "Problem history could not be read");
            Summary = "Problem history couldn't be read: " + ex.Message;
        }
        finally
        {
            // This is set after a failure too, so the page leaves its loading state.
            HasLoaded = true;
            IsBusy = false;
        }
    }

    private bool CanRefresh() => !IsBusy;

    /// <summary>
    /// Which logs were not read (none at all is the summary's to say), and how far back they reach when that is less
    /// than the month.
    /// </summary>
    private static string? CoverageText(EventRead read, DateTimeOffset? oldest)
    {
        var parts = new List<string>();
        // For example, with 2 of 9 queries failed the text reads "(2 of 9 searches)".
        if (read.PartlyRead)
        {
            parts.Add($"Some of Windows' logs could not be read ({read.FailedQueries} of {read.Queries} searches), so some problems may be missing.");
        }

        if (oldest is { } start)
        {
            parts.Add($"Windows' logs only reach back to {ProblemAnalysis.Day(start)}; anything earlier isn't shown.");
        }

        // Both sentences, when present, are joined into one line.
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }
}
