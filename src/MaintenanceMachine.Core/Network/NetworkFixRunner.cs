using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Network;

/// Carries out the repair plan and verifies each step instead of
/// applying them all on faith.
///
/// Doing the simplest thing first and stopping as soon as something
/// helps keeps the disruption to the machine as small as possible.
public sealed class NetworkFixRunner
{
    private INetworkProbe _probe;
    private INetworkFixer _fixer;
    private IDnsUndoStore _undo;
    private IRestorePoint _restorePoint;

    private readonly TimeProvider _time;

    /// Builds the runner.
    ///
    /// Parameters:
    ///
    /// `probe` is reused to re-measure the network between steps;
    /// `fixer` performs the changes; `undo` records a manual-DNS
    /// change so it can be reverted; `restorePoint` is made before a
    /// stack reset; `time` stamps the DNS record.
    public NetworkFixRunner(
        INetworkProbe probe,
        INetworkFixer fixer,
        IDnsUndoStore undo,
        IRestorePoint restorePoint,
        TimeProvider? time = null)
    {
        _probe = probe;
        _fixer = fixer;
        _undo = undo;
        _restorePoint = restorePoint;
        // Passing a TimeProvider fixes the timestamp stored with the DNS undo record; without one
        // the system clock is used.
        _time = time ?? TimeProvider.System;
    }

    /// Runs the repair plan, stopping as soon as the network works.
    ///
    /// Each step is applied and then the network is measured again,
    /// so the run records which single change is effective rather
    /// than just that several were made. Resetting the stack is not
    /// run here; it is reported as still available when the lesser
    /// steps did not restore the connection.
    ///
    /// Parameters:
    ///
    /// `report` is the diagnosis the plan is drawn from; `progress`
    /// reports what is happening now.
    public async Task<FixRun> FixItForMeAsync(
        NetworkReport report,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The disruptive reset is left out of the automatic run, so it
        // is only offered once the lesser steps have been tried, which
        // also keeps the connection up for as long as possible.
        var plan = NetworkFixPlanner.Plan(report)
            .Where(f => f != NetworkFix.ResetStack)
            .ToList();

        var attempts = new List<FixAttempt>();
        // Starts as the caller's report and is replaced after every step, so each fix is applied
        // against the latest adapter state rather than one that earlier fixes may have changed.
        var current = report;

        for (var i = 0; i < plan.Count; i++)
        {
            // Cancellation is checked before each step, and the token is also passed into the fix
            // and the re-diagnosis.
            cancellationToken.ThrowIfCancellationRequested();

            var fix = plan[i];
            // Step i starts at i/n of the bar and its check at halfway through the step. With 3
            // fixes, fix 2 starts at 33.3% and its check reports 50%. An empty plan reports
            // nothing.
            progress?.Report(new OperationProgress(
                NetworkFixPlanner.Title(fix),
                i * 100.0 / plan.Count,
                StepLabel: $"Fix {i + 1} of {plan.Count}"));

            var outcome = await ApplyAsync(fix, current, cancellationToken);

            progress?.Report(new OperationProgress(
                "Checking whether that fixed it",
                (i + 0.5) * 100.0 / plan.Count,
                StepLabel: $"Fix {i + 1} of {plan.Count}"));

            // Re-measure everything with a full diagnosis rather than
            // trusting the step's own outcome.
            var latest = await new NetworkDiagnosis(_probe)
                .RunAsync(cancellationToken: cancellationToken);

            attempts.Add(new FixAttempt(fix, outcome, latest));
            current = latest;

            if (latest.IsHealthy)
            {
                // Stops at the first fix after which the diagnosis is healthy. That fix is
                // credited even if earlier steps helped.
                return new FixRun(attempts, latest, fix, OfferReset: false);
            }
        }

        // Stayed broken. Keeping the reset around is what lets the
        // person still decide to take the disruptive route.
        var remaining = NetworkFixPlanner.Plan(current);
        // An empty plan returns the original report with no fix. OfferReset comes from re-planning
        // the final state, so it is true only when the planner still proposes ResetStack for it.
        return new FixRun(attempts, current, null, remaining.Contains(NetworkFix.ResetStack));
    }

    /// Applies a single fix, refusing the one that would cut the user off.
    ///
    /// Parameters:
    ///
    /// `report` is the diagnosis the fix is being applied against.
    public async Task<FixOutcome> ApplyAsync(
        NetworkFix fix,
        NetworkReport report,
        CancellationToken cancellationToken = default)
    {
        var adapter = report.Adapter;

        // Tested before the adapter check, so when both apply the Remote Desktop reason is the one
        // reported.
        if (report.IsRemoteSession && NetworkFixPlanner.DisconnectsRemoteSession.Contains(fix))
        {
            return new FixOutcome(
                false,
                "Not run: this would disconnect your Remote Desktop session.");
        }

        // FlushDns and ResetStack act on the whole machine and need no adapter; every other fix
        // does.
        if (adapter is null && fix is not (NetworkFix.FlushDns or NetworkFix.ResetStack))
        {
            return new FixOutcome(false, "Not run: no network adapter to work on.");
        }

        // Adapter is non-null in every case below that uses it: the
        // early return above has already handled the null case for
        // those fixes.
        switch (fix)
        {
            case NetworkFix.FlushDns:
                return await _fixer.FlushDnsAsync(cancellationToken);
            case NetworkFix.RenewIp:
                return await _fixer.RenewIpAsync(adapter!, cancellationToken);
            case NetworkFix.RestartAdapter:
                return await _fixer.RestartAdapterAsync(adapter!, cancellationToken);
            case NetworkFix.EnableAdapter:
                return await _fixer.EnableAdapterAsync(adapter!, cancellationToken);

            case NetworkFix.DnsToAutomatic:
                // Manual DNS with an empty server list counts as nothing to restore, so no undo
                // record is written and nothing is changed.
                if (!adapter!.DnsIsManual || adapter.DnsServers.Count == 0)
                {
                    return new FixOutcome(false, "Not needed: DNS is already automatic.");
                }

                // Recorded before touching anything, and only when there
                // is something to put back.
                _undo.Save(new DnsUndo(
                    adapter.Id, adapter.Name, adapter.DnsServers, _time.GetUtcNow()));

                return await _fixer.SetDnsAutomaticAsync(adapter, cancellationToken);

            default: // ResetStack
                return await ApplyResetAsync(cancellationToken);
        }
    }

    private async Task<FixOutcome> ApplyResetAsync(CancellationToken cancellationToken)
    {
        // A restore point first, because this is the change that rewrites
        // the network stack. Refusing to proceed when one can't be made
        // keeps it safe to offer.
        var (result, message) = await _restorePoint.CreateAsync("Maintenance Machine: before network reset", cancellationToken);

        // Only Failed blocks the reset; any other result lets it proceed. TrimEnd drops the
        // trailing space when the message is empty.
        if (result == RestorePointResult.Failed)
        {
            return new FixOutcome(false, $"Not run: a restore point couldn't be made first. {message}".TrimEnd());
        }

        return await _fixer.ResetStackAsync(cancellationToken);
    }

    /// Puts the DNS servers back from the change recorded earlier.
    public async Task<FixOutcome> UndoDnsAsync(CancellationToken cancellationToken = default)
    {
        // A null record means no DNS change is waiting to be undone.
        var undo = _undo.Load();
        if (undo is null)
        {
            return new FixOutcome(false, "There's no DNS change to undo.");
        }

        // Servers go back by adapter Id, the value saved in ApplyAsync, not by the display name.
        var outcome = await _fixer.SetDnsServersAsync(undo.AdapterId, undo.Servers, cancellationToken);

        // Cleared only once the change has actually been made, so a
        // failure leaves the way back in place.
        if (outcome.Succeeded)
        {
            _undo.Clear();
        }

        return outcome;
    }
}
