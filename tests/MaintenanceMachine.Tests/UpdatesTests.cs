using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.Services.Updates;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.ViewModels.Updates;
using MaintenanceMachine.Core.DriveHealth;
using Microsoft.Extensions.DependencyInjection;
using RaldaVio;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Updates as AddUpdates joins them, the page over the real UpdateService, with only the Velopack edge replaced by a
/// feed that replays a release, and the licence's free-updates date given; then the release date's rules.
/// </summary>
public class UpdatesTests
{
    /// <summary>
    /// This day is inside the free updates; the next day is outside them.
    /// </summary>
    private static readonly DateOnly FreeUpdatesUntil = new(2026, 6, 30);

    // ---- The job: found, downloaded, ready; the restart waits for the tools at work ----

    [Fact]
    public async Task A_covered_release_is_downloaded_with_its_percentages_and_restarts_only_once_no_tool_is_working()
    {
        // The release day falls before FreeUpdatesUntil, so the download goes ahead.
        var feed = new FeedReplay(new FoundUpdate("1.2.0", "## What's new\n\n- Faster scans\n\nReleased: 2026-03-02\n"), 0, 10, 10, 55, 100);
        var drives = new DrivesBeingRead();
        using var services = Services(feed, new Licence(), drives);
        // Made off xunit's context, as the shell makes them on the screen thread: each status shows as it comes.
        var page = await Task.Run(services.GetRequiredService<UpdatesViewModel>);
        var bar = await Task.Run(services.GetRequiredService<UpdateBarViewModel>);
        var percents = new List<int>();
        page.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(page.Percent)) percents.Add(page.Percent); };
        Assert.Equal("You're on version 1.0.0.", page.Message);

        await page.CheckCommand.ExecuteAsync(null);

        // The feed reports 0, 10, 10, 55, 100. Only a change raises PropertyChanged, so the
        // opening 0 and the repeated 10 do not appear.
        Assert.Equal([10, 55, 100], percents);
        Assert.Equal(["1.2.0"], feed.Downloaded);
        Assert.Equal(UpdateState.ReadyToRestart, page.State);
        Assert.Equal("Version 1.2.0 is ready. Restart Maintenance Machine to update.", page.Message);
        Assert.True(page.ShowRestart && !page.ShowCheck && !page.ShowRenew);
        Assert.True(bar.IsShown);
        Assert.Equal(page.Message, bar.Message);

        // Not awaited: the refresh blocks in ListDrives until Done is set, so Drive health is
        // still at work while the restart is tried.
        var reading = services.GetRequiredService<DriveHealthViewModel>().RefreshCommand.ExecuteAsync(null);
        // While a tool is working, the restart installs nothing.
        page.RestartCommand.Execute(null);
        Assert.False(page.Gate.CanRestart);
        Assert.Equal("Finish or stop Drive health first.", page.Gate.BlockedReason);
        var updates = services.GetRequiredService<UpdateService>();
        // The service refuses for the same reason the page's gate shows.
        Assert.False(updates.TryRestartNow(out var whyNot));
        Assert.Equal(page.Gate.BlockedReason, whyNot);
        Assert.Empty(feed.Installed);

        drives.Done.Set();
        await reading;
        // Asks the gate again now that the refresh has finished.
        page.Gate.Refresh();
        Assert.True(page.Gate.CanRestart);
        Assert.Equal("", page.Gate.BlockedReason);

        bar.LaterCommand.Execute(null);   // then the update installs as the app closes, once
        Assert.False(bar.IsShown);
        // Called twice but installed once, and with no restart after the app closes.
        updates.InstallOnExit();
        updates.InstallOnExit();
        Assert.Equal([("1.2.0", false)], feed.Installed);
    }

    [Fact]
    public async Task A_release_after_the_free_updates_is_left_on_the_feed_and_the_page_asks_to_renew_but_a_trial_takes_it()
    {
        // Released one day after the free updates end.
        var feed = new FeedReplay(new FoundUpdate("2.0.0", "Released: 2026-07-01"), 100);
        var licence = new Licence();
        using var services = Services(feed, licence, new DrivesBeingRead());
        var page = await Task.Run(services.GetRequiredService<UpdatesViewModel>);

        await page.CheckCommand.ExecuteAsync(null);
        Assert.Equal(UpdateState.RenewNeeded, page.State);
        Assert.Equal(UpdateWording.RenewNeeded("2.0.0", FreeUpdatesUntil), page.Message);
        Assert.Empty(feed.Downloaded);
        Assert.False(page.ShowRenew);   // until the shell says where renewing leads
        var renewals = 0;
        page.RenewRequested += (_, _) => renewals++;
        // Subscribing to RenewRequested is what shows the button.
        Assert.True(page.ShowRenew);
        page.RenewCommand.Execute(null);
        Assert.Equal(1, renewals);

        licence.State = LicenseState.Trial;   // a trial's dates limit nothing
        // The feed offers the same release on every check, so this second check finds it again.
        await page.CheckCommand.ExecuteAsync(null);
        Assert.Equal(UpdateState.ReadyToRestart, page.State);
    }

    // ---- The release date's rules ----

    [Theory]
    [InlineData("Released: 2026-03-02", "2026-03-02")]
    [InlineData("## 1.2.0\r\n\r\n- Faster scans\r\n  released:  2026-03-02  \r\n", "2026-03-02")]
    [InlineData("Released: 2026-02-30", null)]                 // no such day
    [InlineData("Released: 02/03/2026", null)]                 // one form only, read the same everywhere
    [InlineData("We released this on 2026-03-02.", null)]      // a line of its own
    [InlineData(null, null)]
    public void The_release_date_is_read_from_its_own_line_in_the_notes(string? notes, string? released)
    {
        // DateOnly.Parse only builds the expected value; the notes are read by ReleaseDate.Read.
        Assert.Equal(released is null ? null : DateOnly.Parse(released), ReleaseDate.Read(notes));
    }

    /// <summary>
    /// A release is covered when its day is on or before the end of the free updates. A release
    /// with no known day is refused only when a paid licence sets an end.
    /// </summary>
    [Theory]
    [InlineData("2026-06-30", true, "2026-06-30", true)]      // made on the last day of the free updates
    [InlineData("2026-06-30", true, "2026-07-01", false)]     // the licence would not unlock this build
    [InlineData("2026-06-30", true, null, false)]             // a release of an unknown day
    [InlineData(null, true, "2026-07-01", true)]              // no end to the free updates
    [InlineData("2026-06-30", false, "2026-07-01", true)]     // a trial, or no licence, limits nothing
    public void A_release_is_covered_when_it_was_made_by_the_end_of_a_paid_licence_s_free_updates(
        string? until, bool active, string? released, bool covered)
    {
        Assert.Equal(covered, ReleaseDate.IsCovered(Day(until), active, Day(released)));
    }

    [Fact]
    public void The_feed_is_the_setting_when_set_and_the_product_s_own_otherwise()
    {
        try
        {
            // The setting is trimmed, and a blank setting counts as unset.
            Environment.SetEnvironmentVariable(UpdateFeed.Variable, " /srv/releases ");
            Assert.Equal("/srv/releases", UpdateFeed.Resolve());
            Environment.SetEnvironmentVariable(UpdateFeed.Variable, " ");
            Assert.Equal(UpdateFeed.Default, UpdateFeed.Resolve());
        }
        finally
        {
            // Restored so that later tests get the default feed; tests run one at a time, so none
            // reads the setting in between.
            Environment.SetEnvironmentVariable(UpdateFeed.Variable, null);
        }
    }

    private static DateOnly? Day(string? day) => day is null ? null : DateOnly.Parse(day);

    /// <summary>
    /// Added after AddUpdates and AddDriveHealth. Since the last registration of a service is the
    /// one resolved, these win over any registration those make.
    /// </summary>
    private static ServiceProvider Services(FeedReplay feed, Licence licence, DrivesBeingRead drives) =>
        new ServiceCollection().AddLogging().AddUpdates().AddDriveHealth()
            .AddSingleton<IAppUpdater>(feed)
            .AddSingleton<ILicenseService>(licence)
            .AddSingleton<IDriveHealthSource>(drives)
            .BuildServiceProvider();

    /// <summary>An installed copy on version 1.0.0 whose feed offers one release and reports these percentages.</summary>
    private sealed class FeedReplay(FoundUpdate release, params int[] percents) : IAppUpdater
    {
        public List<string> Downloaded { get; } = [];

        public List<(string Version, bool Restart)> Installed { get; } = [];

        public bool IsInstalled => true;

        public string CurrentVersion => "1.0.0";

        public Task<FoundUpdate?> CheckAsync(CancellationToken cancellationToken) => Task.FromResult<FoundUpdate?>(release);

        public Task DownloadAsync(FoundUpdate update, Action<int> percent, CancellationToken cancellationToken)
        {
            Downloaded.Add(update.Version);
            foreach (var p in percents)
                percent(p);
            return Task.CompletedTask;
        }

        public void InstallAfterExit(FoundUpdate update, bool restart) => Installed.Add((update.Version, restart));
    }

    /// <summary>A PC whose drives are still being listed until <see cref="Done"/> is set.</summary>
    private sealed class DrivesBeingRead : IDriveHealthSource
    {
        public ManualResetEventSlim Done { get; } = new(false);

        /// <summary>
        /// Waits for Done for at most 10 seconds and then throws, so a stuck test fails instead of
        /// hanging. The list is empty, so Read is never reached.
        /// </summary>
        public IReadOnlyList<PhysicalDrive> ListDrives() => Done.Wait(TimeSpan.FromSeconds(10)) ? [] : throw new TimeoutException();

        public RawHealthData Read(PhysicalDrive drive) => throw new InvalidOperationException("no drives");
    }

    /// <summary>A paid licence whose free updates end on <see cref="FreeUpdatesUntil"/>.</summary>
    private sealed class Licence : ILicenseService
    {
        public LicenseState State { get; set; } = LicenseState.Licensed;

        /// <summary>
        /// Built anew on each read, so a change to State shows on the next check.
        /// </summary>
        public LicenseStatus Status => new(State, "", [], 0, false, "", null, FreeUpdatesUntil, null, false, null, null, new Dictionary<string, DateTimeOffset>());

        public bool TrialUsed => false;

        public bool TrialKeyPending => false;

        public string? TrialEmail => null;

        public string? KeyMasked => null;

        public int? Seats => null;

        /// <summary>
        /// Never raised; adding and removing handlers do nothing.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }

        public Task<LicenseResult> ActivateAsync(string key) => throw new NotSupportedException();

        public Task<LicenseResult> StartTrialAsync(string email) => throw new NotSupportedException();

        public Task<LicenseResult> ResendTrialAsync() => throw new NotSupportedException();

        public Task<LicenseResult> DeactivateAsync() => throw new NotSupportedException();

        public string RenewUrl(string paymentLink) => paymentLink;

        public string TrialRequestedMessage(LicenseResult result) => "";
    }
}
