using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.Progress;
using MaintenanceMachine.Core.Results;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The "Junk" area: temporary files, browser caches, the Recycle Bin, and everything
/// else the default cleanup deletes. Can offer to close the programs whose files are
/// holding part of it back.
/// </summary>
public sealed class JunkArea : IHealthArea
{
    /// <summary>Junk is only reported once there's at least this much to clean.</summary>
    public static readonly long AttentionBytes = 1024L * 1024 * 1024;

    private readonly CleanupScanner scanner;
    private readonly CleanupExecutor executor;
    private readonly Func<IReadOnlyList<CleanupCategory>> catalog;
    private readonly Func<(long FreeBytes, long TotalBytes)?> windowsDrive;
    private readonly IProcessInspector processes;

    /// <summary>
    /// What the last check found. ApplyAsync cleans exactly this list, and every check, recheck
    /// included, replaces it.
    /// </summary>
    private CleanupScanResult? _scan;

    public JunkArea(
        CleanupScanner scanner,
        CleanupExecutor executor,
        Func<IReadOnlyList<CleanupCategory>> catalog,
        Func<(long FreeBytes, long TotalBytes)?> windowsDrive,
        IProcessInspector processes)
    {
        this.scanner = scanner;
        this.executor = executor;
        this.catalog = catalog;
        this.windowsDrive = windowsDrive;
        this.processes = processes;
    }

    public HealthArea Area => HealthArea.Junk;

    /// <summary>
    /// The same allowance for the ordinary and the deep pass.
    /// </summary>
    public TimeSpan Timeout(HealthContext context) => TimeSpan.FromMinutes(3);

    /// <summary>
    /// All the work is synchronous and the task comes back already complete.
    /// </summary>
    public Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // Only what's on by default counts.
        IReadOnlyList<CleanupCategory> selected = catalog().Where(c => c.SelectedByDefault).ToList();

        IProgress<OperationProgress>? progress = detail is null
            ? null
            : new Progress<OperationProgress>(p => detail.Report(p.Stage));

        // If the scan throws, _scan keeps the previous check's list.
        CleanupScanResult scan = scanner.Scan(selected, progress, cancellationToken);
        _scan = scan;

        long removable = scan.RemovableBytes;
        (long Free, long Total)? drive = windowsDrive();
        // Tight when free space is under a tenth of the drive or under 20 GiB. 45 GiB free of 500
        // GiB is tight (under 50); 120 GiB free of 1 TiB isn't (over 102.4). An unknown or
        // zero-sized drive never counts as tight, which is what makes drive! below hold.
        bool driveIsTight = drive is { Total: > 0 } d && (d.Free < d.Total / 10 || d.Free < 20L * 1024 * 1024 * 1024);

        // The five biggest categories, listed as plain entries whatever their size.
        List<AreaItem> items = scan.Categories
            .Where(c => c.RemovableBytes > 0)
            .OrderByDescending(c => c.RemovableBytes)
            .Take(5)
            .Select(c => new AreaItem(c.Category.Name, AreaStatus.Good,
                ByteSize.Format(c.RemovableBytes)))
            .ToList();

        // Under 1 GiB the area is Good, offers no fix and doesn't look for open programs. _scan is
        // still kept.
        if (removable < AttentionBytes)
        {
            return Task.FromResult(new AreaResult(
                Area, AreaStatus.Good,
                removable == 0 ? "No junk to clean." : $"Only {ByteSize.Format(removable)} of junk: nothing worth cleaning yet.",
                items, [], []));
        }

        OpenProgramsChoice? open = OpenPrograms(scan);

        // A nearly full drive only raises the status once there is at least 1 GiB of junk.
        AreaStatus status = driveIsTight ? AreaStatus.ActNow : AreaStatus.NeedsAttention;

        string assessment;
        if (open is null)
        {
            assessment = driveIsTight
                ? $"{ByteSize.Format(removable)} of junk, and your Windows drive is nearly full ({ByteSize.Format(drive!.Value.Free)} free)."
                : $"{ByteSize.Format(removable)} of junk can be cleaned safely.";
        }
        else
        {
            string verb = open.Programs.Count == 1 ? "is" : "are";
            assessment = driveIsTight
                ? $"{ByteSize.Format(removable)} of junk, and your Windows drive is nearly full ({ByteSize.Format(drive!.Value.Free)} free). {ByteSize.Format(open.BytesWaiting)} of it can only be cleaned with {open.Names} closed."
                : open.BytesNow > 0
                    ? $"{ByteSize.Format(open.BytesNow)} of junk can be cleaned now, and {ByteSize.Format(open.BytesWaiting)} more if {open.Names} {verb} closed."
                    : $"{ByteSize.Format(open.BytesWaiting)} of junk can be cleaned if {open.Names} {verb} closed.";
        }

        long recycleBin = scan.Categories
            .Where(c => c.Category.Kind == CleanupKind.RecycleBin)
            .Sum(c => c.RemovableBytes);

        var fix = new HealthFix(
            Area, HealthFixKind.CleanJunk,
            $"Clean up {ByteSize.Format(removable)} of junk",
            "Temporary files and caches build up and take space.",
            "Deletes temporary files, browser caches and old update files, and empties the Recycle Bin (the default Junk cleanup categories). Files you haven't deleted, like your documents and photos, aren't touched.",
            recycleBin > 0
                ? $"No. This also empties the Recycle Bin ({ByteSize.Format(recycleBin)}), so files you deleted earlier are gone for good. Look in it first if you might want something back."
                : "No, but nothing personal is in it (the Recycle Bin is already empty).",
            "About a minute",
            OpenPrograms: open);

        return Task.FromResult(new AreaResult(
            Area, status, assessment, items,
            [fix.Choose(false)], []));
    }

    public Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        if (_scan is null)
        {
            return Task.FromResult(new HealthFixOutcome(false, "Check my PC has to run first.", NeedsRestart: false, Skipped: false));
        }

        var closed = new List<string>();
        var stayedOpen = new List<string>();

        // Programs are only closed when the person opted in and the check found some open.
        if (fix.CloseOpenPrograms && fix.OpenPrograms is { } choice)
        {
            progress?.Report(new OperationProgress($"Closing {choice.Names}"));

            // Several programs can list the same process, so each name is asked to close once.
            List<string> processNames = choice.Programs.SelectMany(p => p.Processes).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            try
            {
                ProgramCloser.CloseNormally(processes, processNames, ProgramCloser.Timeout);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The cleanup below still frees what it can.
            }

            // Each program is looked at again after closing. One that can't be checked counts as
            // still open.
            foreach (OpenProgram program in choice.Programs)
            {
                (IsOpen(program.Processes) ? stayedOpen : closed).Add(program.Name);
            }
        }

        // Cleans what the check found, not a fresh scan, so files that appeared since are left.
        CleanupRunResult run = executor.Clean(_scan, progress, cancellationToken);

        // Files skipped because their program was still open are named, and concretely.
        // Other files in use just stay and don't block the rest.
        List<(string App, int Files, long Bytes)> stillLocked = run.Categories
            .Where(c => c.Category.RequiresClosed.Count > 0)
            .Select(c => (App: c.Category.RequiresClosedName ?? c.Category.Name,
                          Rows: c.Report.Items.Where(i => i.Outcome == Results.ItemOutcome.Skipped
                                                          && i.Reason == CleanupReasons.CloseProgram(
                                                                 c.Category.BlockingProgram)).ToList()))
            .Where(c => c.Rows.Count > 0)
            .GroupBy(c => c.App)
            .Select(g => (App: g.Key, Files: g.Sum(c => c.Rows.Count), Bytes: g.Sum(c => c.Rows.Sum(i => i.Bytes))))
            .ToList();

        // A check that found nothing removable counts as success, so an empty clean isn't reported
        // as a failure.
        bool cleanedAnything = run.FreedBytes > 0 || _scan.RemovableBytes == 0;

        string summary = cleanedAnything
            ? closed.Count > 0
                ? $"Closed {OpenProgramsChoice.JoinNames(closed)} and freed {ByteSize.Format(run.FreedBytes)}."
                : $"Freed {ByteSize.Format(run.FreedBytes)}."
            : closed.Count > 0
                ? $"Closed {OpenProgramsChoice.JoinNames(closed)}, but nothing could be cleaned."
                : "Nothing could be cleaned.";

        // The app was open and wouldn't close. The cleanup managed what else it could; say
        // so concretely rather than leaving it to the generic line.
        List<(string App, int Files, long Bytes)> couldntBeClosed = stillLocked.Where(l => stayedOpen.Contains(l.App)).ToList();
        // stayedOpen holds program names, and stillLocked is keyed on RequiresClosedName ?? Name,
        // the same key OpenPrograms groups by, so the two match.
        if (couldntBeClosed.Count > 0)
        {
            summary += $" {OpenProgramsChoice.JoinNames(couldntBeClosed.Select(l => l.App).ToList())} didn't close (a window may be asking you something, like whether to close all tabs), so {ByteSize.Format(couldntBeClosed.Sum(l => l.Bytes))} was left.";
        }

        // Held by a program that wasn't left open after a close attempt, including when no close
        // was asked for.
        List<(string App, int Files, long Bytes)> leftOpen = stillLocked.Where(l => !stayedOpen.Contains(l.App)).ToList();
        if (leftOpen.Count > 0)
        {
            summary += $" {ByteSize.Format(leftOpen.Sum(l => l.Bytes))} was left because {OpenProgramsChoice.JoinNames(leftOpen.Select(l => l.App).ToList())} {(leftOpen.Count == 1 ? "was" : "were")} open.";
        }

        // Skips not put down to a program: 12 skipped, 9 of them held by one browser, leaves 3
        // reported as in use.
        int otherInUse = run.SkippedCount - stillLocked.Sum(l => l.Files);
        if (otherInUse > 0)
        {
            summary += otherInUse == 1 ? " 1 file was in use and left alone." : $" {otherInUse} files were in use and left alone.";
        }

        if (run.FailedCount > 0)
        {
            summary += $" {run.FailedCount} {(run.FailedCount == 1 ? "file" : "files")} couldn't be removed.";
        }

        // Skipped rather than failed only when nothing was freed, something was held by a program,
        // and no file failed outright.
        return Task.FromResult(new HealthFixOutcome(cleanedAnything, summary, NeedsRestart: false,
            Skipped: !cleanedAnything && stillLocked.Count > 0 && run.FailedCount == 0));
    }

    private OpenProgramsChoice? OpenPrograms(CleanupScanResult scan)
    {
        // Only categories with something to remove, that name a program, and whose program is
        // running.
        List<CategoryScanResult> locked = scan.Categories
            .Where(c => c.RemovableBytes > 0 && c.Category.RequiresClosed.Count > 0 && IsOpen(c.Category.RequiresClosed))
            .ToList();

        if (locked.Count == 0)
        {
            return null;
        }

        // Categories that need the same program share one line: "Firefox", not "Firefox
        // cache" and "Firefox cookies" as if they were two programs.
        List<OpenProgram> programs = locked
            .GroupBy(c => c.Category.RequiresClosedName ?? c.Category.Name)
            .Select(g => new OpenProgram(
                g.Key,
                [.. g.SelectMany(c => c.Category.RequiresClosed).Distinct(StringComparer.OrdinalIgnoreCase)]))
            .ToList();

        long bytesWithin = locked.Sum(c => c.RemovableBytes);
        // With 3 GiB removable and 1 GiB of it held by running programs, 2 GiB can go now and 1
        // GiB waits.
        return new OpenProgramsChoice(programs, scan.RemovableBytes - bytesWithin, bytesWithin);
    }

    /// <summary>
    /// Whether another program is running. If that can't be checked, assume it is.
    /// </summary>
    private bool IsOpen(IReadOnlyList<string> processNames)
    {
        try
        {
            return processes.IsAnyRunning(processNames);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Assuming it is running keeps its bytes counted as waiting and the program named,
            // rather than counting them as cleanable now.
            return true;
        }
    }
}
