using System;
using System.Collections.Generic;
using System.Linq;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// A how-long-will-this-take estimate, given as a range. The estimator never promises to be
/// close and the interface shows the honest range.
/// <para>
/// When a measured history exists for a (step, mode), that observed duration replaces the
/// built-in numbers.
/// </para>
/// </summary>
public sealed record TimeEstimate(TimeSpan Low, TimeSpan High, bool IsStalled = false)
{
    /// <summary>The phrase to show, never a clock countdown.</summary>
    public string Describe()
    {
        // A stall overrides any figure in the range.
        if (IsStalled) return "This stage can take several minutes";
        // Tested on High only: any range whose top is under 45 seconds reads as under a minute.
        if (High < TimeSpan.FromSeconds(45)) return "Less than a minute left";

        // Low rounds to nearest with a floor of 1, High rounds up and never below low. E.g.
        // 2m20s–9m10s gives "About 2–10 minutes left"; 50s–50s gives "About 1 minute left".
        var low = Math.Max(1, (int)Math.Round(Low.TotalMinutes));
        var high = Math.Max(low, (int)Math.Ceiling(High.TotalMinutes));
        return low == high
            ? $"About {low} minute{(low == 1 ? "" : "s")} left"
            : $"About {low}–{high} minutes left";
    }

    /// <summary>
    /// Adds ranges end to end; the sum is stalled if either part is.
    /// </summary>
    public static TimeEstimate operator +(TimeEstimate a, TimeEstimate b) =>
        new(a.Low + b.Low, a.High + b.High, a.IsStalled || b.IsStalled);
}

/// <summary>
/// The per-step estimates behind <see cref="TimeEstimate"/>, grounded in this machine's own
/// history when there is one and in typical durations otherwise.
/// </summary>
public sealed class RepairTimeEstimator
{
    /// <summary>
    /// How long a step must hold the same progress before a still-running tool is treated as
    /// in a long pause rather than slow steady advances.
    /// </summary>
    public static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(45);

    private readonly IRepairHistory _history;
    public RepairTimeEstimator(IRepairHistory history) => _history = history;

    /// <summary>Typical numbers, used when this machine has no history yet.</summary>
    public static (TimeSpan Low, TimeSpan High) Typical(RepairStep step) => (step.Kind, step.Mode) switch
    {
        (RepairStepKind.Dism, RepairMode.CheckOnly) => (TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10)),
        (RepairStepKind.Dism, _) => (TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(20)),
        (RepairStepKind.Sfc, _) => (TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(15)),
        (RepairStepKind.Chkdsk, _) => (TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10)),
        (RepairStepKind.RestorePoint, _) => (TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(2)),
        _ => (TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5)),
    };

    /// <summary>
    /// The estimate for a whole step as it was configured to run, before anything is known
    /// about this particular run: a past duration on this machine with the same options,
    /// widened by a margin each way, or the typical numbers.
    /// </summary>
    public TimeEstimate Expected(RepairStep step)
    {
        // A past run of 10 minutes gives 8–13 minutes.
        if (_history.LastDuration(step.Kind, step.Mode) is { } observed)
            return new TimeEstimate(observed * 0.8, observed * 1.3);

        var (low, high) = Typical(step);
        return new TimeEstimate(low, high);
    }

    /// <summary>
    /// The estimate while a step is running: an extrapolation from the % progress when at
    /// least 8% is reported, otherwise the expected duration minus what has already elapsed,
    /// and always flagged as a stall when the tool has held one value too long or sits at a
    /// known pause. A stall keeps the expected time still to come, so the whole run's total counts it.
    /// </summary>
    public TimeEstimate Remaining(RepairStep step, TimeSpan elapsed, double? percent, TimeSpan sinceProgressChanged)
    {
        // Holding one value is a stall: either at one of DISM's known pause points, or for
        // longer than the stall threshold.
        if (percent is { } frozen && (sinceProgressChanged >= StallAfter || IsKnownStall(step, frozen)))
            return Remaining(step, elapsed, null, TimeSpan.Zero) with { IsStalled = true };

        // Below 8%, or in the first 20 seconds, the extrapolation swings too far: 1% after 30
        // seconds would predict 49.5 minutes. At 100% the formula gives zero, so that reading
        // falls through as well.
        if (percent is >= 8 and < 100 && elapsed > TimeSpan.FromSeconds(20))
        {
            // Time per percent so far times the percent still to go: 25% after 4 minutes gives 12
            // minutes, shown as 9–16.8.
            var estimated = elapsed * ((100 - percent.Value) / percent.Value);
            return new TimeEstimate(estimated * 0.75, estimated * 1.4);
        }

        // The high end keeps a one-minute floor so a step running past its expected time still
        // shows time left: 3–15 minutes expected with 16 elapsed gives 0–1 minute.
        var expected = Expected(step);
        return new TimeEstimate(
            Positive(expected.Low - elapsed, floor: TimeSpan.Zero),
            Positive(expected.High - elapsed, floor: TimeSpan.FromMinutes(1)));
    }

    /// <summary>
    /// The whole run: what the current step looks like now plus what each waiting step is
    /// expected to cost once underway.
    /// </summary>
    public TimeEstimate Overall(TimeEstimate currentStep, IEnumerable<RepairStep> waiting) =>
        waiting.Aggregate(currentStep with { IsStalled = false }, (sum, step) => sum + Expected(step));

    /// <summary>
    /// A stall (holding one value) only counts as a known stall at DISM's 20% and 62.3% pauses.
    /// </summary>
    private static bool IsKnownStall(RepairStep step, double percent) =>
        step.Kind == RepairStepKind.Dism && IsDismPause(percent);

    /// <summary>The % readings of DISM's two known pauses: exactly 20% and exactly 62.3%.</summary>
    private static bool IsDismPause(double percent) =>
        Math.Abs(percent - 20) < 0.05 || Math.Abs(percent - 62.3) < 0.05;

    /// <summary>
    /// The guidance to show while a tool appears to be waiting, or <c>null</c> for the
    /// generic time-based copy.
    /// </summary>
    public static string? Guidance(RepairStep step, double? percent, bool stalled) => (step.Kind, percent) switch
    {
        (RepairStepKind.Dism, { } p) when IsDismPause(p) =>
            "DISM often pauses here for several minutes while it checks Windows' files. " +
            "This is normal: your PC hasn't frozen.",
        (RepairStepKind.Dism, _) when stalled =>
            "DISM may be downloading repair files from Windows Update. " +
            "This can take a while on a slow connection.",
        (RepairStepKind.Sfc, _) when stalled =>
            "SFC sometimes pauses while it checks large groups of files. " +
            "This is normal: your PC hasn't frozen.",
        (RepairStepKind.Chkdsk, _) when stalled =>
            "Large drives with many files take longer in this stage. Your PC hasn't frozen.",
        _ => null,
    };

    /// <summary>
    /// Clamps from below; the floor defaults to zero.
    /// </summary>
    private static TimeSpan Positive(TimeSpan value, TimeSpan? floor = null) =>
        value < (floor ?? TimeSpan.Zero) ? (floor ?? TimeSpan.Zero) : value;
}

/// <summary>
/// One measured DISM pass: how many corrupted packages it detected and, for a repair, how
/// many it repaired.
/// </summary>
/// <param name="At">When the pass finished.</param>
/// <param name="Mode">Which DISM mode produced it.</param>
/// <param name="Detected">Corrupted packages found.</param>
/// <param name="Repaired">Packages repaired; 0 for a scan.</param>
/// <param name="LastBoot">
/// The machine's last boot time as captured during this pass; <c>null</c> where that could
/// not be done. Recording it is how a restart between passes is established.
/// </param>
public sealed record DismCount(
    DateTimeOffset At,
    RepairMode Mode,
    int Detected,
    int Repaired = 0,
    DateTimeOffset? LastBoot = null);

/// <summary>
/// What the recent DISM history means for the running pass, shown between runs and in the
/// results so a repeat run explains itself.
/// </summary>
/// <param name="Kind">What the counts mean.</param>
/// <param name="Text">
/// User-facing copy, or <c>null</c> for <see cref="TrendKind.None"/>/<see cref="TrendKind.Clean"/>,
/// which need none.
/// </param>
public sealed record TrendVerdict(TrendKind Kind, string? Text)
{
    /// <summary>No measured DISM history at all for this step.</summary>
    public static readonly TrendVerdict None = new(TrendKind.None, null);
}

/// <summary>
/// Reads a window of measured DISM passes and says what they mean, without ever suggesting
/// DISM is wasting its time or claiming it worked when it did not.
/// </summary>
public static class RepairTrend
{
    /// <summary>
    /// How far back counts count as part of the same story. Past this they are ignored: the
    /// trend is about recent attempts on this machine, not an old outage.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(30);

    /// <summary>Older measured passes kept on disk and considered by <see cref="Assess"/>.</summary>
    public const int MaxEntries = 20;

    /// <summary>
    /// How many trailing measured passes must hold the same non-zero detection count before
    /// the trend counts as stalled.
    /// </summary>
    public const int StalledRounds = 3;

    /// <summary>
    /// The minimum number of repairs inside a stall run: fewer repair attempts against an
    /// unchanged count is not <see cref="TrendKind.Stalled"/>.
    /// </summary>
    public const int StalledRepairs = 2;

    /// <summary>
    /// The verdict for this run, or <see cref="TrendVerdict.None"/> when no DISM step of the
    /// run has a detection count.
    /// <para>
    /// Recorded measured passes always win. Only when this machine has never recorded a single
    /// measured pass are the run's own outcomes assessed as a one-off snapshot.
    /// </para>
    /// </summary>
    public static TrendVerdict ForRun(
        IReadOnlyList<StepResult> results,
        IReadOnlyList<DismCount> history,
        DateTimeOffset now)
    {
        // Only DISM steps that reported a count take part; a step without a count, such as a
        // cancelled one, adds nothing.
        var active = results.Where(r => r.Step.Kind is RepairStepKind.Dism && r.Outcome.DetectedCorruption is not null).ToList();
        if (active.Count == 0) return TrendVerdict.None;

        // Measured history always wins.
        if (history.Count > 0) return Assess(history, now);

        // No measured history yet (first repair ever): the run's own outcomes.
        var start = now - TimeSpan.FromMinutes(active.Count);
        // The run's passes are laid out one minute apart in result order, the last a minute before
        // now, so all fall inside Window and keep their order. They carry no boot time, so the
        // NeedsRestart check cannot fire from this snapshot.
        return Assess(
            active
                .Select((r, i) => new DismCount(start.AddMinutes(i), r.Step.Mode,
                    r.Outcome.DetectedCorruption!.Value, r.Outcome.RepairedCorruption ?? 0))
                .ToList(),
            now);
    }

    /// <summary>
    /// The trend, same path for post-run results and the between-runs state.
    /// </summary>
    public static TrendVerdict Assess(IReadOnlyList<DismCount> history, DateTimeOffset now)
    {
        // A pass exactly 30 days old still counts. Sorted oldest first so [^1] is the latest.
        var rounds = history.Where(c => now - c.At <= Window).OrderBy(c => c.At).ToList();
        if (rounds.Count == 0) return TrendVerdict.None;

        var latest = rounds[^1];
        // A clean latest pass wins over any earlier counts.
        if (latest.Detected == 0) return new TrendVerdict(TrendKind.Clean, null);
        // After a repair the next move is a restart; after a scan, a repair comes first.
        var again = latest.Mode == RepairMode.Repair ? "Restart, then check again." : "Repair, restart and check again.";
        // Settled when the repair covered at least every count it detected, e.g. 12 detected and
        // 12 repaired.
        var settled = latest.Mode == RepairMode.Repair && latest.Repaired >= latest.Detected;

        // With one pass there is nothing to compare: only settled or a first finding.
        if (rounds.Count == 1)
            return settled ? Repaired(latest)
                : new TrendVerdict(TrendKind.FirstFinding,
                    Formatting.Plural.Count(latest.Detected, "problem") + " found. Repair, restart and check again. With a lot of damage it can take a few rounds.");

        var previous = rounds[^2];

        // A repair already ran and the machine stayed up: the restart the repair was waiting
        // for has not happened, and re-running against an unchanged count is the worst advice.
        if (previous is { Mode: RepairMode.Repair, Repaired: > 0 }
            && RestartedBetween(previous, latest) is false)
        {
            // Reached only when the later pass measured a boot older than the earlier pass; an
            // unknown boot falls through to the checks below.
            return new TrendVerdict(
                TrendKind.NeedsRestart,
                "Windows hasn't restarted since the last repair, and some repairs only finish at a restart. " +
                    "Restart first, then check again.");
        }

        // Worsening damage: the problem count grows round after round, the first two of the
        // last three being repairs, so repair alone is the wrong kind of fix.
        if (Worsening(rounds) is { } increasing)
        {
            return new TrendVerdict(
                TrendKind.Worsening,
                "Problems keep growing even after repairs (" + string.Join(" → ", increasing.Select(c => c.Detected.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))) +
                    "). Damage that grows can point at failing hardware: check your drives in Drive health, and run " +
                    "Windows Memory Diagnostic from the Start menu.");
        }

        // Checked ahead of settled: an unchanged count after repeated repairs reads as Stalled
        // even if the latest repair claims it fixed everything.
        if (IsStalled(rounds))
            return new TrendVerdict(TrendKind.Stalled, MoveOn);

        if (settled) return Repaired(latest);
        // Any drop counts, even by one.
        if (latest.Detected < previous.Detected)
            return new TrendVerdict(TrendKind.Improving,
                $"Getting better: {previous.Detected:N0} → {latest.Detected:N0}. {again} It can take a few rounds.");
        // Reached only when the count rose without matching the Worsening pattern.
        if (latest.Detected != previous.Detected)
            return new TrendVerdict(TrendKind.Higher,
                $"{previous.Detected:N0} → {latest.Detected:N0} this time. {again} It can take a few rounds.");
        // Same count as before, but without enough repairs behind it to call it stalled.
        return new TrendVerdict(TrendKind.Unchanged,
            $"The same number as last time ({latest.Detected:N0}). {again} If it stays the same after a couple more " +
                "rounds with restarts, Windows may not be able to fix it.");
    }

    private static TrendVerdict Repaired(DismCount latest) => new(
        TrendKind.Repaired,
        Formatting.Plural.Count(latest.Repaired, "problem") + " repaired. Restart, then check again to confirm.");

    /// <summary>
    /// Whether the machine restarted between <paramref name="earlier"/> and
    /// <paramref name="later"/> — or <c>null</c> when the later pass could not measure the boot.
    /// </summary>
    public static bool? RestartedBetween(DismCount earlier, DismCount later) => later.LastBoot is { } boot
        ? boot > earlier.At
        : null;

    /// <summary>
    /// The trailing run of identical non-zero detection counts, holding at least
    /// <see cref="StalledRepairs"/> repairs that were not left without a restart.
    /// <em>Exactly</em> equal — never "no worse".
    /// </summary>
    private static bool IsStalled(List<DismCount> rounds)
    {
        // The latest count is non-zero here, since Assess returns Clean first.
        var repairsInARow = 0;
        var count = rounds[^1].Detected;

        // Walk the run of rounds that all had this same count.
        var run = rounds.AsEnumerable().Reverse().TakeWhile(c => c.Detected == count).Reverse().ToList();
        // Fewer than three equal passes in a row is never a stall.
        if (run.Count < StalledRounds) return false;

        // How many passes in the run were repairs that were not left without a restart.
        for (var i = 0; i < run.Count - 1; i++)
        {
            // The last pass in the run is skipped because no later pass shows whether a restart
            // followed it. An unknown boot counts toward the total. E.g. counts 5, 5, 5 from
            // repair, repair, scan with no boot times give two repairs: stalled.
            if (run[i].Mode == RepairMode.Repair && RestartedBetween(run[i], run[i + 1]) is not false)
                repairsInARow++;
        }

        return repairsInARow >= StalledRepairs;
    }

    /// <summary>
    /// E.g. repair 10, repair 40, then any pass at 90 returns those three; 10, 40, 40 returns null.
    /// </summary>
    private static List<DismCount>? Worsening(List<DismCount> rounds)
    {
        // The last three rounds, the first two of them repairs, with strictly increasing counts.
        if (rounds.Count < 3) return null;
        var last = rounds.Skip(rounds.Count - 3).ToList();
        return last[0].Mode == RepairMode.Repair
            && last[1].Mode == RepairMode.Repair
            && last[0].Detected < last[1].Detected
            && last[1].Detected < last[2].Detected
                ? last
                : null;
    }

    /// <summary>
    /// The verdict text when the same problems have come back unchanged after several repairs.
    /// </summary>
    public const string MoveOn =
        "These problems have come back unchanged after several repairs. Windows' own tools can't fix " +
        "every problem. If your PC is working fine, it's OK to leave them. If something isn't working, " +
        "the next step is to reinstall Windows in place, which keeps your files and apps.";
}
