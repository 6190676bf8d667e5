using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Repair;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.Network;

/// <summary>
/// Ready means no results are shown. Results means a report is on screen. Checking and Fixing both
/// count as busy.
/// </summary>
public enum NetworkStage
{
    Ready,
    Checking,
    Results,
    Fixing,
}

/// <summary>
/// The network page: checks the connection in five steps, from the adapter out to the internet, says
/// what it found and what to do, and fixes it: the cheap fixes one by one, a single fix, a reset of
/// the network settings with a restore point and a restart, and putting back DNS servers a fix changed.
/// </summary>
/// <remarks>
/// <para>Nothing is checked until asked, except once after the restart a reset asked for, as the
/// reset's explanation promises. Checks are free; every change asks the licence gate first and is
/// recorded in the activity log.</para>
/// <para>The check and the fixes run on the caller's context (their waits are the probe's own), so
/// the rows are updated where they are shown.</para>
/// </remarks>
public sealed partial class NetworkViewModel : ObservableObject
{
    private readonly INetworkProbe _probe;
    private readonly NetworkFixRunner _fixes;
    private readonly IDnsUndoStore _dnsUndo;
    private readonly IStateStore<LastNetworkCheck> _lastCheck;
    private readonly IStateStore<PendingNetworkCheck> _pendingCheck;
    private readonly IBootClock _boot;
    private readonly IRestartService _restart;
    private readonly ILogger<NetworkViewModel> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Without an activity log, changes still run but are not recorded.
    /// </summary>
    private readonly IActivityLog? _activity;
    private readonly ILicenseGate? _licenseGate;
    /// <summary>
    /// Replaced at the start of each run, so Cancel stops only the latest run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public NetworkViewModel(
        INetworkProbe probe,
        NetworkFixRunner fixes,
        IDnsUndoStore dnsUndo,
        IStateStore<LastNetworkCheck> lastCheck,
        IStateStore<PendingNetworkCheck> pendingCheck,
        IBootClock boot,
        IRestartService restart,
        ILogger<NetworkViewModel> logger,
        TimeProvider? time = null,
        IActivityLog? activity = null,
        ILicenseGate? licenseGate = null)
    {
        _probe = probe;
        _fixes = fixes;
        _dnsUndo = dnsUndo;
        _lastCheck = lastCheck;
        _pendingCheck = pendingCheck;
        _boot = boot;
        _restart = restart;
        _logger = logger;
        // Without a TimeProvider, the system clock is used.
        _time = time ?? TimeProvider.System;
        _activity = activity;
        _licenseGate = licenseGate;
    }

    /// <summary>The five rows, in the order they are checked.</summary>
    public IReadOnlyList<NetworkCheckItem> Checks { get; } = NetworkDiagnosis.Steps.Select(s => new NetworkCheckItem(s)).ToList();

    /// <summary>One card per fix; the ones the last check doesn't call for say why.</summary>
    public IReadOnlyList<NetworkFixCard> Fixes { get; } =
        Enum.GetValues<NetworkFix>().Select(f => new NetworkFixCard(f, NetworkExplainer.For(f)[0].Text)).ToList();

    /// <summary>
    /// Every Is… flag is computed from Stage and announced with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsChecking), nameof(IsResults), nameof(IsFixing), nameof(IsBusy))]
    public partial NetworkStage Stage { get; private set; }

    public bool IsReady => Stage == NetworkStage.Ready;
    public bool IsChecking => Stage == NetworkStage.Checking;
    public bool IsResults => Stage == NetworkStage.Results;
    public bool IsFixing => Stage == NetworkStage.Fixing;
    public bool IsBusy => Stage is NetworkStage.Checking or NetworkStage.Fixing;

    [ObservableProperty] public partial ProgressTracker? Tracker { get; private set; }

    /// <summary>
    /// Each property computed from Report is announced when Report changes. A new one has to be
    /// added to this list.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Headline), nameof(Explanation), nameof(IsHealthy), nameof(Advice),
        nameof(VpnText), nameof(IsRemoteSession), nameof(CanFixItForMe))]
    public partial NetworkReport? Report { get; private set; }

    public string Headline => Report?.Headline ?? string.Empty;
    public string Explanation => Report?.Explanation ?? string.Empty;
    public bool IsHealthy => Report?.IsHealthy == true;
    public IReadOnlyList<string> Advice => Report?.Advice.Select(a => a.Text).ToList() ?? [];

    public string? VpnText => Report?.Vpn is { } vpn ? $"Connected through a VPN: {vpn.Name}" : null;

    /// <summary>Fixes that would drop a Remote Desktop session are not offered in one.</summary>
    public bool IsRemoteSession => Report?.IsRemoteSession == true;

    /// <summary>Fix it for me tries the planned fixes short of the reset, so it is offered when there are any.</summary>
    public bool CanFixItForMe => Report is { } report && NetworkFixPlanner.Plan(report).Any(f => f != NetworkFix.ResetStack);

    [ObservableProperty] public partial string? Message { get; private set; }

    /// <summary>Each fix tried by the last run, with what came of it.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> Attempts { get; private set; } = [];

    /// <summary>The quick fixes didn't do it and resetting the network settings is still worth trying.</summary>
    [ObservableProperty] public partial bool OfferReset { get; private set; }

    [ObservableProperty] public partial string? LastCheckText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUndoDns))]
    public partial string? DnsUndoText { get; private set; }

    /// <summary>A DNS change is kept to be put back, made here or by Check my PC.</summary>
    public bool CanUndoDns => DnsUndoText is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingCheck))]
    public partial string? PendingText { get; private set; }

    /// <summary>A reset waits for its restart.</summary>
    public bool HasPendingCheck => PendingText is not null;

    /// <summary>
    /// Shows the last check and a DNS change to undo on every visit. After the restart a reset asked
    /// for, checks the connection again by itself; a reset never followed by a restart is forgotten
    /// after the time a paused repair is.
    /// </summary>
    public async Task OnShownAsync()
    {
        // A visit while a check or fix is running does nothing, not even a refresh of the saved
        // texts.
        if (IsBusy)
        {
            return;
        }

        // The saved texts are refreshed on every visit. Nothing more happens unless a reset is
        // waiting for its restart.
        if (RefreshSaved() is not { } pending)
        {
            return;
        }

        // Expiry is tested before the restart, so a stale reset is dropped even if the PC has
        // restarted since.
        if (pending.IsExpired(_time.GetUtcNow()))
        {
            _pendingCheck.Clear();
            PendingText = null;
            return;
        }

        // Cleared before checking, so a cancelled or failed check is not repeated on the next
        // visit. Before the restart, the pending reset and its text stay.
        if (pending.RestartedSince(_boot.LastBoot))
        {
            _pendingCheck.Clear();
            await CheckAsync();
            // Keeps any message the check set itself, such as "Stopped." or an error.
            Message ??= "Checked again after the network reset and restart.";
        }
    }

    [RelayCommand]
    private Task CheckAsync()
    {
        // A fresh check drops the results of the last fix run and any reset offer.
        Attempts = [];
        OfferReset = false;
        Message = null;
        return BusyAsync(NetworkStage.Checking, "Checking your connection", DiagnoseAsync);
    }

    [RelayCommand]
    private async Task FixItForMeAsync()
    {
        // Runs only from a report of an earlier check, and only when the licence gate allows it.
        if (Report is not { } report || !await _licenseGate.AllowsAsync("Network: Fix it for me"))
        {
            return;
        }

        Message = null;
        await BusyAsync(NetworkStage.Fixing, "Fixing your connection", async (tracker, token) =>
        {
            var run = await _fixes.FixItForMeAsync(report, tracker, token);
            // Each attempt reads "Title: outcome summary".
            Attempts = run.Attempts.Select(a => $"{NetworkFixPlanner.Title(a.Fix)}: {a.Outcome.Summary}").ToList();
            OfferReset = run.OfferReset;
            // Naming the fix that worked comes first. Then a healthy final check, then the reset
            // offer, then plain failure.
            Message = run.FixedBy is { } by ? $"Fixed: \"{NetworkFixPlanner.Title(by)}\" did it."
                : run.Final.IsHealthy ? "The connection works now."
                : run.OfferReset ? "The quick fixes didn't bring the connection back. Resetting the network settings is the next step."
                : "The quick fixes didn't bring the connection back.";
            // Only attempts that succeeded count as changes. When there are none, nothing is
            // recorded.
            var changed = run.Attempts.Where(a => a.Outcome.Succeeded).Select(a => NetworkFixPlanner.Title(a.Fix)).ToList();
            if (changed.Count > 0)
            {
                _activity?.Record(ActivityKind.NetworkFix, $"Fix it for me: {string.Join(", ", changed)}. {run.Final.Headline}.");
            }

            Show(run.Final);
            // The final report is kept as the last check and shown on later visits.
            Remember(run.Final);
        });
    }

    /// <summary>One card's fix, then a fresh check; the reset instead waits for the restart it needs.</summary>
    [RelayCommand]
    private async Task RunFixAsync(string name)
    {
        // The name is a card's Parameter. Enum.Parse throws on a name that isn't a NetworkFix,
        // before the gate is asked.
        var fix = Enum.Parse<NetworkFix>(name);
        if (Report is not { } report || !await _licenseGate.AllowsAsync("Network: " + NetworkFixPlanner.Title(fix)))
        {
            return;
        }

        Message = null;
        Attempts = [];
        // Set inside the work but acted on only after BusyAsync has finished, so the restart
        // prompt comes after the stage is back to results.
        var reset = false;
        await BusyAsync(NetworkStage.Fixing, NetworkFixPlanner.Title(fix), async (tracker, token) =>
        {
            var outcome = await _fixes.ApplyAsync(fix, report, token);
            Message = outcome.Summary;
            // A reset is not checked again now. The check waits for the restart, through the
            // pending check.
            if (fix == NetworkFix.ResetStack)
            {
                reset = outcome.Succeeded;
                if (reset)
                {
                    // Saved only when the reset succeeded. OnShownAsync uses the timestamp for
                    // both expiry and the restart test.
                    _pendingCheck.Save(new PendingNetworkCheck(_time.GetUtcNow()));
                    _activity?.Record(ActivityKind.NetworkReset, outcome.Summary);
                    OfferReset = false;
                }

                return;
            }

            if (outcome.Succeeded)
            {
                _activity?.Record(ActivityKind.NetworkFix, $"{NetworkFixPlanner.Title(fix)}: {outcome.Summary}");
            }

            // Any other fix is followed by a fresh check, which updates the rows, the cards and
            // the saved last check.
            await DiagnoseAsync(tracker, token);
        });

        if (reset)
        {
            await RestartNowAsync();
        }
    }

    /// <summary>Puts back the DNS servers a fix replaced, then checks again.</summary>
    [RelayCommand]
    private async Task UndoDnsAsync()
    {
        // Ignored while a check or fix is running.
        if (IsBusy || !await _licenseGate.AllowsAsync("Network: Undo DNS change"))
        {
            return;
        }

        Attempts = [];
        await BusyAsync(NetworkStage.Fixing, "Putting your DNS servers back", async (tracker, token) =>
        {
            var outcome = await _fixes.UndoDnsAsync(token);
            if (outcome.Succeeded)
            {
                _activity?.Record(ActivityKind.NetworkFix, "DNS change undone: " + outcome.Summary);
            }

            await DiagnoseAsync(tracker, token);
            Message = outcome.Summary;
        });
    }

    [RelayCommand]
    private async Task RestartNowAsync()
    {
        // Declining leaves the pending check saved, so the check still happens after a later
        // restart.
        if (!await _restart.ConfirmAndRestartAsync("to finish the network reset"))
        {
            Message = "Restart whenever you're ready. The connection is checked again after the restart.";
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    [RelayCommand]
    private void Back()
    {
        // Report stays, so the next run still ends in results even when it produces none.
        Stage = NetworkStage.Ready;
        Message = null;
        RefreshSaved();
    }

    /// <summary>Runs a check or a fix with the progress panel up; afterwards the results, or the start
    /// when there are none yet.</summary>
    private async Task BusyAsync(NetworkStage stage, string firstStep, Func<ProgressTracker, CancellationToken, Task> work)
    {
        // Each run gets its own source, so cancelling ends only the run in progress.
        _cts = new CancellationTokenSource();
        var tracker = Tracker = new ProgressTracker(firstStep, _time);
        Stage = stage;
        try
        {
            await work(tracker, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Rows keep whatever state they had reached when the run stopped.
            Message = "Stopped.";
        }
        catch (Exception ex)
        {
            // Unexpected errors are logged and shown, not rethrown, so the stage is still restored
            // below.
            _logger.LogError(ex, "Network {Stage} failed", stage);
            Message = "That stopped because of an unexpected problem: " + ex.Message;
        }
        finally
        {
            RefreshSaved();
            // Results whenever any report exists, even one from an earlier run. Ready only before
            // the first check.
            Stage = Report is null ? NetworkStage.Ready : NetworkStage.Results;
        }
    }

    /// <summary>The rows tick over as the check goes, then show its report, which is kept as the last check.</summary>
    private async Task DiagnoseAsync(ProgressTracker tracker, CancellationToken token)
    {
        // Clears the last check's rows so they don't show while this one runs.
        foreach (var item in Checks)
        {
            item.Status = CheckStatus.Waiting;
            item.Summary = null;
            item.Details = [];
        }

        // Each progress update ticks its row as its step reports. The full report then overwrites
        // every row.
        var report = await new NetworkDiagnosis(_probe).RunAsync(tracker, new InlineProgress<CheckUpdate>(u => Show(u.Check, u.Status, u.Result)), token);
        Show(report);
        Remember(report);
    }

    /// <summary>The report on the rows and the cards: a fix run checks again without ticking the rows.</summary>
    private void Show(NetworkReport report)
    {
        // Set first, so the headline, advice and Fix it for me are announced before the rows and
        // cards change.
        Report = report;
        foreach (var result in report.Checks)
        {
            Show(result.Check, result.Status, result);
        }

        // Planned once and shared by every card.
        var plan = NetworkFixPlanner.Plan(report);
        foreach (var card in Fixes)
        {
            // The first matching refusal wins: Remote Desktop, then no adapter, then DNS already
            // automatic, then not in the plan.
            card.BlockedReason = NotOffered(card.Fix, report, plan);
        }
    }

    private void Show(NetworkCheck check, CheckStatus status, CheckResult? result)
    {
        // First throws if the check has no row. The rows are built from NetworkDiagnosis.Steps.
        var item = Checks.First(c => c.Check == check);
        item.Status = status;
        // An update without a result changes only the status and keeps the row's summary and
        // details.
        if (result is not null)
        {
            item.Summary = result.Summary;
            item.Details = result.Details;
        }
    }

    /// <summary>Why a fix is not offered: the refusals of <see cref="NetworkFixRunner.ApplyAsync"/>, then the plan.</summary>
    private static string? NotOffered(NetworkFix fix, NetworkReport report, IReadOnlyList<NetworkFix> plan) => fix switch
    {
        _ when report.IsRemoteSession && NetworkFixPlanner.DisconnectsRemoteSession.Contains(fix) =>
            "Not offered in a Remote Desktop session: it would disconnect you.",
        _ when report.Adapter is null && fix is not (NetworkFix.FlushDns or NetworkFix.ResetStack) =>
            "There's no network adapter to work on.",
        NetworkFix.DnsToAutomatic when report.Adapter is { DnsIsManual: false } or { DnsServers.Count: 0 } =>
            "DNS is already automatic.",
        _ when !plan.Contains(fix) => report.IsHealthy ? "Not needed: your connection works." : "Not needed for this problem.",
        _ => null,
    };

    /// <summary>A check from this page is kept with no "by": it was a visit.</summary>
    private void Remember(NetworkReport report) =>
        _lastCheck.Save(new LastNetworkCheck(_time.GetUtcNow(), report.Verdict, report.Headline));

    /// <summary>Shows the last check, the DNS change to undo and the reset waiting for a restart; returns that reset.</summary>
    private PendingNetworkCheck? RefreshSaved()
    {
        var now = _time.GetUtcNow();
        // Null when no check has been saved.
        LastCheckText = _lastCheck.Load()?.Describe(now);
        // An undo with no servers puts automatic DNS back.
        DnsUndoText = _dnsUndo.Load() is { } undo
            ? $"DNS on {undo.AdapterName} was changed {LastRepairRun.Ago(now - undo.ChangedAt, undo.ChangedAt)}. " +
              $"Undo puts back {(undo.Servers.Count == 0 ? "automatic DNS" : string.Join(", ", undo.Servers))}."
            : null;
        var pending = _pendingCheck.Load();
        PendingText = pending is not null
            ? $"The network settings were reset {LastRepairRun.Ago(now - pending.ResetAt, pending.ResetAt)}. " +
              "Restart your PC to finish; the connection is checked again after the restart."
            : null;
        // Only OnShownAsync uses the returned reset. Back and BusyAsync call this just for the
        // texts.
        return pending;
    }
}
