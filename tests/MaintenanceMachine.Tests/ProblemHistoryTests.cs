/*
 * Builds the problem-history page through the dependency-injection container. Only IEventSource is
 * swapped, for an in-memory recorder that filters recorded events the way each query would. The
 * real activity log file supplies the fixes that findings are compared against. The two async
 * tests load ProblemHistoryViewModel and check its findings, summary, coverage and timeline. The
 * others call ProblemAnalysis.Analyze directly with a window that starts 30 days back.
 */
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Problems;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Problems;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Problem history as the program builds it, with only Windows' event logs replaced by recorded event records;
/// the activity log is the real one.
/// </summary>
public sealed class ProblemHistoryTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so this delete runs before each one; otherwise
    /// entries from earlier runs would join the fixes and break the [^1] lookup below.
    /// </summary>
    public ProblemHistoryTests()
    {
        if (File.Exists(ActivityLog.FilePath)) File.Delete(ActivityLog.FilePath);
    }

    /// <summary>
    /// Noon local time on the day `days` before today, so events added a few minutes apart (the
    /// hang test adds up to 3) stay on the same calendar day.
    /// </summary>
    private static DateTimeOffset NoonDaysAgo(int days) => new(DateTime.Today.AddDays(-days).AddHours(12));

    /// <summary>
    /// Every record built here is in the System log; a test that needs another log changes Log with
    /// a `with` expression, because Read matches on log as well as provider and id.
    /// </summary>
    private static LogEvent Event(string provider, int id, DateTimeOffset time, params string[] data) =>
        new(LogName.System, provider, id, time, 2, data);

    /// <summary>
    /// Event id 1001 from the WerSystem provider, which the findings below title as a blue screen.
    /// </summary>
    private static LogEvent BlueScreen(DateTimeOffset time) => Event(ProblemAnalysis.WerSystem, 1001, time, "0x0000009f");

    // One switch-off logs both of these when Windows next starts.
    private static LogEvent[] SwitchedOff(DateTimeOffset time) =>
        [Event(ProblemAnalysis.KernelPower, 41, time, "0"), Event("EventLog", 6008, time, "12:00", "1/1/2025")];

    [Fact]
    public async Task The_month_reads_whether_the_windows_repair_helped_and_the_timeline_shows_each_day_once()
    {
        // Two blue screens (days 10 and 9) and one switch-off (day 5) come before the recorded
        // check and repair; one more switch-off comes after them.
        var logs = new RecordedEventLogs();
        var services = Build(logs);
        var activity = services.GetRequiredService<IActivityLog>();
        logs.Events.AddRange([BlueScreen(NoonDaysAgo(10)), BlueScreen(NoonDaysAgo(9)), .. SwitchedOff(NoonDaysAgo(5))]);
        activity.Record(ActivityKind.CheckMyPc, "Checked the PC");
        activity.Record(ActivityKind.WindowsRepair, "Full check and repair");
        // Record stamps its own time, so the repair's time is read back as the last entry of a log
        // that the constructor emptied.
        var repaired = activity.Read(DateTimeOffset.MinValue)[^1].Time;
        // DateTimeOffset.Now is taken after Record, so this switch-off falls at or after the
        // repair.
        logs.Events.AddRange(SwitchedOff(DateTimeOffset.Now));   // after the repair

        var vm = services.GetRequiredService<ProblemHistoryViewModel>();
        await vm.LoadAsync();

        // Each switch-off writes two events (41 and 6008) but counts once, so day 5 plus today
        // gives 2 and not 4.
        Assert.Equal(["The PC switched off without shutting down 2 times", "Windows crashed with a blue screen 2 times"], vm.Findings.Select(f => f.Title));
        var restarts = vm.Findings[0];
        // The later switch-off came back after the repair, which makes it new and CameBack; that
        // is the one finding needing attention, and the Summary reports it.
        Assert.Equal($"Happened again after your Windows repair on {ProblemAnalysis.Day(repaired)}.", restarts.FixText);
        Assert.True(restarts.CameBack && restarts.IsNew);
        Assert.Equal(ProblemSeverity.NeedsAttention, restarts.Severity);
        var blueScreens = vm.Findings[1];
        // Both blue screens (days 10 and 9) are before the repair and none is after, so this
        // finding is neither new nor back.
        Assert.Equal($"Hasn't happened since your Windows repair on {ProblemAnalysis.Day(repaired)}.", blueScreens.FixText);
        Assert.False(blueScreens.CameBack || blueScreens.IsNew);
        Assert.Equal("1 problem needs attention.", vm.Summary);
        Assert.NotNull(vm.NewSince);
        // Coverage is null because no query failed and Oldest is empty, so every log's start is
        // unknown.
        Assert.Null(vm.Coverage);

        // A row per day with that day's own count: one switch-off, not two, and not the month's total.
        Assert.Equal(
            ["Problem: The PC switched off without shutting down", "Fix: Windows repair (Maintenance Machine): Full check and repair",
             "Fix: Check my PC (Maintenance Machine): Checked the PC", "Problem: The PC switched off without shutting down",
             "Problem: Windows crashed with a blue screen", "Problem: Windows crashed with a blue screen"],
            vm.Timeline.Select(t => $"{t.Kind}: {t.Text}"));
    }

    [Fact]
    public async Task Coverage_says_which_logs_were_not_read_and_how_far_back_they_reach()
    {
        // Three queries report failure, and the System log starts 12 days back while the
        // Application log starts 40 days back.
        var logs = new RecordedEventLogs { Failed = 3 };
        logs.Oldest[LogName.System] = NoonDaysAgo(12);
        logs.Oldest[LogName.Application] = NoonDaysAgo(40);
        var vm = Build(logs).GetRequiredService<ProblemHistoryViewModel>();

        await vm.LoadAsync();
        // With no recorded events the month is clear, even though some searches failed.
        Assert.Equal("Nothing Windows recorded in the last 30 days needs attention.", vm.Summary);
        // The log that starts later limits the month.
        Assert.Equal($"Some of Windows' logs could not be read (3 of {ProblemAnalysis.Queries.Count} searches), so some problems may be missing. " +
            $"Windows' logs only reach back to {ProblemAnalysis.Day(NoonDaysAgo(12))}; anything earlier isn't shown.", vm.Coverage);
        Assert.Null(vm.NewSince);

        // When every query fails and no log start is known, the summary itself says nothing could
        // be read, and Coverage is null.
        logs.Failed = ProblemAnalysis.Queries.Count;
        logs.Oldest.Clear();
        await vm.LoadAsync();
        Assert.Equal("Windows' logs couldn't be read, so problems can't be shown.", vm.Summary);
        Assert.Null(vm.Coverage);
    }

    // ---- The rules and slips behind the page ----

    [Fact]
    public void A_store_update_code_read_from_the_log_is_shown_as_the_app_and_its_hex_code()
    {
        // The reader hands the HexInt32 error code on as the signed number the analysis parses.
        var waiting = Event(ProblemAnalysis.WindowsUpdate, 20, NoonDaysAgo(1),
            WindowsEventSource.Render(0x80073D02u), "9NKSQGP7F2NH-5319275A.WhatsAppDesktop");
        // A 30-day window ending now, no fixes, one Windows Update event 20 whose first data
        // string is the rendered error code.
        var report = ProblemAnalysis.Analyze([waiting], [], NoonDaysAgo(30), DateTimeOffset.Now, null);

        var finding = Assert.Single(report.Findings);
        Assert.Equal(ProblemKind.StoreUpdatesWaiting, finding.Kind);
        Assert.Null(finding.Subject);
        // The technical line ends with the app part of the package name, shortened, and the code
        // in upper-case hex.
        Assert.EndsWith(" · WhatsApp · 0x80073D02", new FindingRow(finding).Technical[0]);
    }

    [Fact]
    public void A_problem_that_started_after_a_fix_did_not_come_back()
    {
        // The fix is 6 days back and the only blue screen is 3 days back, so nothing came before
        // the fix and the finding reads as started after it.
        var fix = new ActivityEntry(NoonDaysAgo(6), ActivityKind.WindowsRepair, "Full check and repair");
        var report = ProblemAnalysis.Analyze([BlueScreen(NoonDaysAgo(3))], [fix], NoonDaysAgo(30), DateTimeOffset.Now, null);

        var row = new FindingRow(Assert.Single(report.Findings));
        Assert.Equal($"Started after your Windows repair on {ProblemAnalysis.Day(fix.Time)}.", row.FixText);
        Assert.False(row.CameBack);
    }

    [Fact]
    public void A_day_with_one_hang_among_the_months_five_reads_as_one()
    {
        // Four hangs one minute apart on day 2, plus one on day 8; all are moved to the
        // Application log so the hang query matches them.
        var hangs = Enumerable.Range(0, 4).Select(i => NoonDaysAgo(2).AddMinutes(i)).Append(NoonDaysAgo(8))
            .Select(time => Event("Application Hang", 1002, time, "chrome.exe") with { Log = LogName.Application }).ToList();
        var report = ProblemAnalysis.Analyze(hangs, [], NoonDaysAgo(30), DateTimeOffset.Now, null);

        Assert.Equal("chrome.exe keeps freezing (5 times)", Assert.Single(report.Findings).Title);
        // The timeline counts per day: 4 on day 2, while day 8's single hang reads as "froze" with
        // no count.
        Assert.Equal(["chrome.exe keeps freezing (4 times)", "chrome.exe froze"], report.Timeline.Select(t => t.Text));
    }

    /// <summary>
    /// The recorder is registered after the extension methods; with Microsoft's container the last
    /// registration of a service type is the one resolved.
    /// </summary>
    private static ServiceProvider Build(RecordedEventLogs logs) =>
        new ServiceCollection().AddLogging().AddWindowsRepair().AddProblemHistory()
            .AddSingleton<IEventSource>(logs)
            .BuildServiceProvider();

    /// <summary>Windows' logs, replayed: the recorded records each query asks for, queries that fail, where each log starts.</summary>
    private sealed class RecordedEventLogs : IEventSource
    {
        public List<LogEvent> Events { get; } = [];
        public int Failed { get; set; }
        public Dictionary<LogName, DateTimeOffset?> Oldest { get; } = [];

        /// <summary>
        /// Returns events at or after `since` that match some query on log, provider and id; it
        /// reports the query count as searched and Failed as failed, whichever queries they are.
        /// </summary>
        public EventRead Read(IReadOnlyList<EventQuery> queries, DateTimeOffset since) => new(
            Events.Where(e => e.Time >= since && queries.Any(q => q.Log == e.Log && q.Provider == e.Provider && q.Ids.Contains(e.Id))).ToList(),
            queries.Count, Failed);

        /// <summary>
        /// GetValueOrDefault gives null for a log with no entry, which stands for a log whose start
        /// is unknown.
        /// </summary>
        public DateTimeOffset? OldestEntry(LogName log) => Oldest.GetValueOrDefault(log);
    }
}
