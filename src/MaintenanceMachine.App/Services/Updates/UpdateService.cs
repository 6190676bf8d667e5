using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MaintenanceMachine.App.Services.Updates;

/// <summary>
/// Checks the update feed once a day, downloads an update in the background when the license
/// covers it, and holds it ready to install on restart or as the app closes. Nothing here opens
/// a window or asks a question: the updates page and the bar each ask this for the current status.
/// </summary>
/// <remarks>
/// <para>Checks run on a background task and never throw. The schedule wakes every hour and
/// checks again once a day has passed since the last check.</para>
///
/// <para>Downloads go on silently in the background. The updates page shows a percentage bar
/// while a file is coming down, so nobody has to ask.</para>
/// </remarks>
public sealed class UpdateService : IDisposable
{
    private readonly IAppUpdater _updater;
    private readonly IUpdateEntitlement _entitlement;
    private readonly Func<IReadOnlyList<string>> _working;
    private readonly Action _closeApp;
    private readonly ILogger _logger;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// One check at a time. Callers never queue on it (see WaitAsync(0) below).
    /// </summary>
    private readonly SemaphoreSlim _oneCheck = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _lock = new();
    private UpdateStatus _status;
    private FoundUpdate? _ready;
    /// <summary>
    /// Once set, neither a restart nor the exit install hands the ready update to the updater
    /// again.
    /// </summary>
    private bool _installStarted;
    private DateTimeOffset? _lastCheck;
    private Task? _schedule;

    public UpdateService(
        IAppUpdater updater,
        IUpdateEntitlement entitlement,
        Func<IReadOnlyList<string>> working,
        Action closeApp,
        ILogger<UpdateService>? logger = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null)
    {
        _updater = updater;
        _entitlement = entitlement;
        _working = working;
        _closeApp = closeApp;
        _logger = logger ?? NullLogger<UpdateService>.Instance;
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // CurrentVersion is fixed here. Set copies it into every later status, so it never changes
        // for this instance.
        _status = new UpdateStatus(UpdateState.Waiting, SafeCurrentVersion());
    }

    /// <summary>The first check happens this long after the app starts, so startup isn't slower.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);

    /// <summary>How long after the last check the schedule checks again.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

    /// <summary>How often the loop wakes to see whether a day has come around.</summary>
    public static readonly TimeSpan Wake = TimeSpan.FromHours(1);

    /// <summary>A check that hangs (the feed server down, the network dead) gives up here.</summary>
    private static readonly TimeSpan CheckLimit = TimeSpan.FromMinutes(2);

    /// <summary>A download that stalls gives up here.</summary>
    private static readonly TimeSpan DownloadLimit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The current state, whole. Read it, or subscribe: <see cref="StatusChanged"/> fires on
    /// whatever thread the check ran on, so anything that touches the screen checks it first.
    /// </summary>
    public UpdateStatus Status
    {
        get { lock (_lock) return _status; }
    }

    /// <summary>
    /// Fires whenever the state changes, on the background thread: a percentage rising while the
    /// file comes down, not just when the check finishes.
    /// </summary>
    public event Action<UpdateStatus>? StatusChanged;

    /// <summary>Starts the background task that checks once a day. Safe to call more than once.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // Under the lock, so repeated calls share one schedule task. A schedule that has ended
            // is not started again.
            _schedule ??= Task.Run(() => RunScheduleAsync(_stop.Token));
        }
    }

    /// <summary>
    /// Checks now: once. The update page calls this, and the schedule calls this once a day. If a
    /// check is already running, returns at once rather than starting a second one.
    /// </summary>
    public async Task CheckNowAsync()
    {
        // A zero timeout returns false at once when a check is running. The caller gets no result
        // from that running check.
        if (!await _oneCheck.WaitAsync(0)) return;
        try
        {
            // Task.Run keeps any synchronous start of the check off the caller's thread, which may
            // be the UI thread.
            await Task.Run(CheckAndDownloadAsync);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updates: the check failed unexpectedly");
            Set(UpdateState.CheckFailed);
        }
        finally
        {
            _oneCheck.Release();
        }
    }

    /// <summary>
    /// Closes the app to install and start again at once, when there's an update ready and nothing
    /// is working. <paramref name="whyNot"/> is set when the restart is refused, so the window can
    /// show why rather than quietly doing nothing.
    /// </summary>
    public bool TryRestartNow(out string? whyNot)
    {
        whyNot = null;
        FoundUpdate? ready;
        // An install that has already started counts as nothing ready, so a repeat call returns
        // false with whyNot still null.
        lock (_lock) ready = _installStarted ? null : _ready;
        if (ready is null) return false;

        var working = _working();
        if (working.Count > 0)
        {
            whyNot = UpdateWording.FinishFirst(working);
            _logger.LogInformation("Updates: restart held back; still working: {Tools}", string.Join(", ", working));
            return false;
        }

        // If the updater can't even start, don't close for nothing.
        try
        {
            _updater.InstallAfterExit(ready, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updates: couldn't start the updater for version {Version}", ready.Version);
            Set(UpdateState.InstallFailed, ready.Version);
            whyNot = UpdateWording.InstallFailed(ready.Version);
            return false;
        }

        // Set only after the updater accepted the job. A failed start leaves the update available
        // for another try or for InstallOnExit.
        lock (_lock) _installStarted = true;

        _logger.LogInformation("Updates: closing to install version {Version}, then opening again", ready.Version);
        _closeApp();
        return true;
    }

    /// <summary>
    /// Installs an update that's already downloaded, as the app closes. The updater waits for the
    /// app to fully close before it swaps files. Only installs when an update is actually ready,
    /// and only once. Does not restart.
    /// </summary>
    public void InstallOnExit()
    {
        FoundUpdate? ready;
        lock (_lock)
        {
            // The read and the claim share one lock, so a second call returns early. The flag
            // stays set even if the updater call below throws.
            ready = _installStarted ? null : _ready;
            _installStarted |= ready is not null;
        }
        if (ready is null) return;

        try
        {
            _updater.InstallAfterExit(ready, false);
            _logger.LogInformation("Updates: version {Version} installs now that the app is closing", ready.Version);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updates: couldn't start the updater for version {Version} on closing", ready.Version);
        }
    }

    /// <summary>
    /// The background loop: the first check soon after startup, then another whenever a day has
    /// passed. Wakes every hour to see whether a day has come around, rather than scheduling one
    /// long wait, so anything machine sleep or a clock change did to that wait is forgotten.
    /// </summary>
    private async Task RunScheduleAsync(CancellationToken stop)
    {
        try
        {
            // Dispose during this wait ends the loop through the OperationCanceledException catch.
            await _delay(FirstCheckDelay, stop);
            while (!stop.IsCancellationRequested)
            {
                DateTimeOffset? last;
                lock (_lock) last = _lastCheck;

                // A failed feed check still counts, because its time is recorded before the feed
                // is asked. The next scheduled try comes a day later, found on the first hourly
                // wake after the day has passed.
                if (last is null || _now() - last.Value >= CheckEvery)
                {
                    // Returns at once if a manual check is running. That check records its own
                    // time.
                    await CheckNowAsync();
                }

                // A copy that isn't installed never will be, so the schedule stops for good.
                if (Status.State == UpdateState.NotInstalled) return;
                await _delay(Wake, stop);
            }
        }
        catch (OperationCanceledException) { /* the app is closing */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Updates: the daily check stopped");
        }
    }

    /// <summary>
    /// One check, then a background download when there's a version the license lets us have.
    /// </summary>
    private async Task CheckAndDownloadAsync()
    {
        if (!IsInstalled())
        {
            // The page says "available in the installed version" instead of always looking like
            // the feature is broken whenever it's not an installed copy.
            if (Status.State != UpdateState.NotInstalled)
            {
                _logger.LogInformation("Updates: not an installed copy (run from a build folder); not checking");
                Set(UpdateState.NotInstalled);
            }
            return;
        }

        // A check after an update was already downloaded doesn't start downloading it again. The
        // time of the check is remembered for the daily schedule.
        FoundUpdate? ready;
        lock (_lock)
        {
            ready = _ready;
            // Recorded before the feed is asked, so failures also push the next scheduled check a
            // day out.
            _lastCheck = _now();
        }
        if (ready is not null)
        {
            // An update that was already downloaded is announced again without asking the feed.
            Set(UpdateState.ReadyToRestart, ready.Version);
            return;
        }

        Set(UpdateState.Checking);

        FoundUpdate? found;
        try
        {
            // Linked to _stop, so Dispose cancels the check as well as the timeout. Describe
            // reports both as "took too long".
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            limit.CancelAfter(CheckLimit);
            found = await _updater.CheckAsync(limit.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Updates: couldn't check the feed: {Error}", Describe(ex));
            Set(UpdateState.CheckFailed);
            return;
        }

        if (found is null)
        {
            _logger.LogInformation("Updates: version {Version} is the latest", Status.CurrentVersion);
            Set(UpdateState.UpToDate);
            return;
        }

        var released = ReleaseDate.Read(found.Notes);
        DateOnly? until;
        bool covered;
        try
        {
            (until, var active) = _entitlement.Read();
            covered = ReleaseDate.IsCovered(until, active, released);
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable key leaves nothing fresh to base a decision on, so say the
            // check failed rather than claiming an update was waiting when there's no way to know.
            _logger.LogWarning("Updates: couldn't read the license: {Error}", Describe(ex));
            Set(UpdateState.CheckFailed);
            return;
        }

        if (!covered)
        {
            _logger.LogInformation(
                "Updates: version {Version} (released {Released}) is after the license's free updates ({Until}); not downloading",
                found.Version, released?.ToString("yyyy-MM-dd") ?? "date unknown", until?.ToString("yyyy-MM-dd"));
            // until may be null here when the license gives no end date.
            Set(UpdateState.RenewNeeded, found.Version, until);
            return;
        }

        _logger.LogInformation(
            "Updates: downloading version {Version} (released {Released})",
            found.Version, released?.ToString("yyyy-MM-dd") ?? "date unknown");
        Set(UpdateState.Downloading, found.Version);

        // Velopack reports progress as it downloads, which is what the updates page's bar shows.
        // It can fire more than once with the same whole number, which repainting doesn't need.
        var shown = 0;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            limit.CancelAfter(DownloadLimit);
            await _updater.DownloadAsync(found, percent =>
            {
                // Out-of-range reports are pinned to the ends: 104 shows as 100, -1 as 0.
                percent = Math.Clamp(percent, 0, 100);
                // Exchange stores the new value and returns the old one, so only a change of whole
                // number raises a status, even if reports arrive on different threads.
                if (percent != Interlocked.Exchange(ref shown, percent))
                {
                    Set(UpdateState.Downloading, found.Version, percent: percent);
                }
            }, limit.Token);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Updates: couldn't download version {Version}: {Error}", found.Version, Describe(ex));
            Set(UpdateState.DownloadFailed, found.Version);
            return;
        }

        // Stored before the status is announced, so anyone reacting to ReadyToRestart finds an
        // update TryRestartNow can use.
        lock (_lock) _ready = found;
        _logger.LogInformation("Updates: version {Version} is downloaded and installs on restart", found.Version);
        Set(UpdateState.ReadyToRestart, found.Version, percent: 100);
    }

    /// <summary>Asks the platform, and falls back to "not installed" if it can't say.</summary>
    private bool IsInstalled()
    {
        try { return _updater.IsInstalled; }
        catch (Exception ex)
        {
            _logger.LogWarning("Updates: couldn't tell whether this copy is installed: {Error}", Describe(ex));
            // False leads to NotInstalled, which also ends the daily schedule.
            return false;
        }
    }

    /// <summary>The version the platform reports, or the assembly's if it can't.</summary>
    private string SafeCurrentVersion()
    {
        try { return _updater.CurrentVersion; }
        catch (Exception) { return typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "unknown"; }
    }

    /// <summary>Replaces the status (whole, so nobody sees a version from one update and a state from another).</summary>
    private void Set(UpdateState state, string? version = null, DateOnly? until = default, int percent = 0)
    {
        UpdateStatus status;
        lock (_lock)
        {
            // Any version, date or percent not passed falls back to null or 0 rather than keeping
            // the earlier value.
            status = _status = new UpdateStatus(state, _status.CurrentVersion, version, until, percent);
        }

        // Raised outside the lock so a slow handler doesn't hold up Status readers. Handler faults
        // are logged so they can't fail the check.
        try { StatusChanged?.Invoke(status); }
        catch (Exception ex) { _logger.LogError(ex, "Updates: showing the new state failed"); }
    }

    /// <summary>Stops the schedule and anything still checking or downloading.</summary>
    public void Dispose()
    {
        // Cancels the schedule's wait and the linked check and download tokens.
        _stop.Cancel();
    }

    /// <summary>A short reason for the log, for the exceptions that are just a timeout.</summary>
    private static string Describe(Exception ex) => ex is OperationCanceledException
        ? "it took too long"
        : ex.GetType().Name + ": " + ex.Message;
}
