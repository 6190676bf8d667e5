using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// Runs the areas in parallel (the areas are independent), gives each of them its time
/// allowance, and says, per area and in plain language, when it just isn't available,
/// so one area failing doesn't hide the rest.
///
/// An area that carries on past its allowance (the Windows repair can spend hours
/// re-verifying components) is reported as "could not check" rather than being waited
/// for, and the answer it eventually gives, if it ever does, is discarded: a report that
/// has already gone out is never rewritten. The area is told to stop, but nobody waits
/// for it to do so.
/// </summary>
public sealed class HealthCheckRunner(IEnumerable<IHealthArea> areas, TimeProvider? time = null, Action<HealthArea, Exception>? abandoned = null)
{
    private readonly Action<HealthArea, Exception>? _abandoned = abandoned;
    /// <summary>
    /// Sorted once by area, so Areas, the progress line and the report all list areas in the same
    /// order. If two areas share a value, For always finds the first.
    /// </summary>
    private readonly IReadOnlyList<IHealthArea> _areas = areas.OrderBy(a => a.Area).ToList();
    private readonly TimeProvider _time = time ?? TimeProvider.System;

    public IReadOnlyList<HealthArea> Areas => _areas.Select(a => a.Area).ToList();

    /// <summary>
    /// Throws if no area was registered for this value.
    /// </summary>
    public IHealthArea For(HealthArea area) => _areas.First(a => a.Area == area);

    /// <summary>The ordinary pass (seconds), or the deep one that includes the system's own checks (minutes).</summary>
    public async Task<HealthReport> CheckAsync(bool deep, IProgress<OperationProgress>? progress = null, IProgress<AreaUpdate>? updates = null, CancellationToken cancellationToken = default)
    {
        var context = new HealthContext(deep);
        int done = 0;
        object gate = new();
        HashSet<HealthArea> running = [];

        async Task<AreaResult> RunArea(IHealthArea area)
        {
            lock (gate) running.Add(area.Area);
            updates?.Report(new AreaUpdate(area.Area, AreaStatus.Checking, null, null));
            Report();

            // Only the Windows area's narration goes into the overall progress detail. Every
            // area's narration still reaches its own row through updates.
            var narrate = new Progress<string>(text =>
            {
                updates?.Report(new AreaUpdate(area.Area, AreaStatus.Checking, text, null));
                Report(area.Area == HealthArea.Windows ? text : null);
            });

            // Timeouts and failures come back as a CouldNotCheck result. Only the caller's own
            // cancellation comes out as an exception, and that ends the whole check.
            var result = await CheckOneAsync(area, context, narrate, cancellationToken);
            lock (gate)
            {
                running.Remove(area.Area);
                done++;
            }
            updates?.Report(new AreaUpdate(area.Area, result.Status, null, result));
            Report();
            return result;
        }

        void Report(string? detail = null)
        {
            // All under the lock: the detail arrives from the area's own progress,
            // on whatever thread that area is running on.
            lock (gate)
            {
                // Percent counts finished areas: 3 of 7 done gives about 42.9. With no areas
                // RunArea never runs, so only the final "Finished" is reported and the division is
                // never reached.
                progress?.Report(new OperationProgress(
                    running.Count == 0 ? "Finishing" : $"Checking: {string.Join(", ", running.Order().Select(HealthText.AreaName))}",
                    100.0 * done / _areas.Count,
                    detail,
                    deep ? "The Windows file check takes about 10 minutes; the other areas finish in about a minute." : null,
                    StepLabel: $"{done} of {_areas.Count} areas checked"));
            }
        }

        var results = await Task.WhenAll(_areas.Select(RunArea));

        progress?.Report(new OperationProgress("Finished", 100));
        return new HealthReport(_time.GetUtcNow(), deep, results.OrderBy(r => r.Area).ToList());
    }

    /// <summary>
    /// Everything the person picked, cheapest and surest first, printers before the
    /// network before Windows, with a restart asked for once at the end if any of it
    /// needs one, and the affected areas looked at again on the way out so what they
    /// see reflects what actually happened.
    /// </summary>
    public async Task<ApplyReport> ApplyAsync(IReadOnlyList<HealthFix> fixes, IProgress<OperationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Restart is shown as a tick against every area that needs the machine
        // restarted, but the only way to get one is from ApplyReport.NeedsRestart;
        // a HealthFix with that kind has no action behind it.
        var ordered = HealthFixOrder.Sort(fixes.Where(f => f.Kind != HealthFixKind.Restart));

        var results = new List<ApplyResult>();
        // True from the start if a Restart tick was picked, whatever the fixes themselves say.
        bool needsRestart = fixes.Any(f => f.Kind == HealthFixKind.Restart);

        for (int i = 0; i < ordered.Count; i++)
        {
            var fix = ordered[i];
            // Cancellation is only looked at between fixes, and every fix still gets one result.
            if (cancellationToken.IsCancellationRequested)
            {
                results.Add(new ApplyResult(fix, ApplyStatus.Skipped, "Not run: stopped before it started."));
                continue;
            }

            var label = $"Fix {i + 1} of {ordered.Count}";
            progress?.Report(new OperationProgress(fix.Title, 100.0 * i / ordered.Count, StepLabel: label));
            // A copy for the callback below: the loop variable is shared by every pass, so a
            // report arriving after the loop moved on would be placed against the wrong fix.
            int index = i;
            // Maps the fix's own percent into its slice. For the second of four fixes (index 1) at
            // 50%, (1 + 0.5) × 100 / 4 = 37.5. A report with no percent counts as the start of the
            // fix.
            var inner = new Progress<OperationProgress>(p => progress?.Report(p with { StepLabel = label, Percent = (index + (p.Percent ?? 0) / 100.0) * 100.0 / ordered.Count }));
            try
            {
                // Off the caller's thread, the same as the checks: a recovery that stops the
                // network stack made the call below block right here until that came back,
                // so the window froze even while the work it itself had started went on fine.
                var health = For(fix.Area);
                // With CancellationToken.None, Task.Run never drops the fix unstarted; the fix
                // gets the token and decides where it can stop.
                var outcome = await Task.Run(() => health.ApplyAsync(fix, inner, cancellationToken), CancellationToken.None);
                needsRestart |= outcome.NeedsRestart;
                // Succeeded wins over Skipped.
                results.Add(new ApplyResult(fix, outcome.Succeeded ? ApplyStatus.Done : outcome.Skipped ? ApplyStatus.Skipped : ApplyStatus.Failed, outcome.Summary));
            }
            catch (OperationCanceledException)
            {
                results.Add(new ApplyResult(fix, ApplyStatus.Skipped, "Stopped part-way; what had finished was kept."));
            }
            catch (Exception exception)
            {
                results.Add(new ApplyResult(fix, ApplyStatus.Failed, "Something went wrong: " + exception.Message));
            }
        }

        // Now, not in the middle of a printer reset or a repair, say where each
        // area stands: the Check page's picture is what the person came here to see.
        progress?.Report(new OperationProgress("Checking again", 100));
        var after = new List<AreaResult>();
        // Every area with a picked fix is checked again, even if its fix was skipped. The checks
        // run one at a time and without the caller's token, so stopping doesn't stop this step.
        foreach (var area in ordered.Select(f => f.Area).Distinct())
        {
            try { after.Add(await RecheckAsync(area)); }
            catch (Exception exception) { after.Add(AreaResult.CouldNotCheck(area, exception.Message)); }
        }

        return new ApplyReport(results, after, needsRestart);
    }

    public Task<AreaResult> RecheckAsync(HealthArea area, CancellationToken cancellationToken = default)
        => CheckOneAsync(For(area), new HealthContext(false, Recheck: true), null, cancellationToken);

    private async Task<AreaResult> CheckOneAsync(IHealthArea area, HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // The area runs apart from this task: an area with no await in its way holds
        // CheckAsync to its end, so awaiting the task alone never comes back for the
        // time limit the caller asked for. The area is told to stop when the limit
        // passes, but isn't waited for.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(area.Timeout(context));
        // With CancellationToken.None the area always starts, and its task reflects only what the
        // area did. The area gets the limited token.
        var check = Task.Run(() => area.CheckAsync(context, detail, limit.Token), CancellationToken.None);

        try
        {
            // Returns when the area finishes or the limit trips, whichever comes first.
            return await check.WaitAsync(limit.Token);
        }
        catch (OperationCanceledException) when (!check.IsCompleted)
        {
            // Abandoned before the caller's cancellation is rethrown, so the area left running is
            // observed either way.
            Abandon(area.Area, check);
            cancellationToken.ThrowIfCancellationRequested();
            return AreaResult.CouldNotCheck(area.Area, "it took too long to answer.");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The area finished by honouring the limit itself.
            return AreaResult.CouldNotCheck(area.Area, "it took too long to answer.");
        }
        // An area that fails is reported as one that could not be checked, rather than
        // ending the whole check.
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return AreaResult.CouldNotCheck(area.Area, exception.Message);
        }
    }

    /// <summary>
    /// Keeps the area that's been left running from going unobserved (a task whose
    /// end nobody is waiting for isn't observed, and then a failure there either never
    /// shows up or shows up as an application crash). What it is allowed to do here is
    /// only to record that it happened.
    /// </summary>
    private void Abandon(HealthArea area, Task check) => check.ContinueWith(t =>
    {
        // GetBaseException unwraps the AggregateException. A task that ended cancelled has no
        // Exception, and a late success never reaches here, so both are dropped.
        var error = t.Exception?.GetBaseException();
        if (error is not null and not OperationCanceledException)
            _abandoned?.Invoke(area, error);
    }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
}

/// <summary>
/// The order the selected fixes run in: the cheapest and safest first, so the memory
/// and space they free is already back before the heavier, longer ones.
/// </summary>
public static class HealthFixOrder
{
    /// <summary>
    /// OrderBy is stable, so fixes of the same kind keep the order they were picked in. A kind not
    /// listed runs last.
    /// </summary>
    public static IReadOnlyList<HealthFix> Sort(IEnumerable<HealthFix> fixes) => fixes.OrderBy(f => f.Kind switch
    {
        HealthFixKind.CleanJunk => 0,
        HealthFixKind.FixPrinter => 1,
        HealthFixKind.FixNetwork => 2,
        HealthFixKind.RepairWindows => 3,
        _ => 4
    }).ToList();
}
