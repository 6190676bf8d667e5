/*
 * Runs the drive scanner and turns each drive's report into a row whose status follows that
 * drive's verdict. The area's own status comes from the worst verdict among drives whose health
 * could be read. Drives with an Unknown verdict are still listed, but they are left out of that
 * rollup and out of the advice. If the scan finds nothing, or no drive is readable, the area
 * reports that it could not check. ApplyAsync changes nothing and always returns a not-succeeded
 * outcome.
 */
using MaintenanceMachine.Core.DriveHealth;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// The "is a drive about to die?" area: one row per drive. There's nothing a pass can do about a dying
/// drive, so it never offers a fix.
/// </summary>
public sealed class DrivesArea : IHealthArea
{
    private readonly DriveHealthScanner _scanner;

    public DrivesArea(DriveHealthScanner scanner)
    {
        _scanner = scanner;
    }

    public HealthArea Area => HealthArea.Drives;

    public System.TimeSpan Timeout(HealthContext context) => System.TimeSpan.FromMinutes(2);

    public Task<AreaResult> CheckAsync(HealthContext context, IProgress<string>? detail, CancellationToken cancellationToken)
    {
        // The scanner reports OperationProgress, and only its Stage text is forwarded to the
        // string sink; no adapter is built when nobody is listening.
        var progress = detail is null
            ? null
            : new Progress<MaintenanceMachine.Core.Progress.OperationProgress>(p => detail.Report(p.Stage));
        // Scan is synchronous, so every return below wraps its result in a completed task instead
        // of awaiting.
        var reports = _scanner.Scan(progress, cancellationToken);

        // An empty scan returns no rows at all, unlike the all-unreadable case below, which still
        // lists each drive.
        if (reports.Count == 0)
        {
            return Task.FromResult(AreaResult.CouldNotCheck(Area, "no drives were found."));
        }

        // Every report becomes a row, including Unknown ones. Any verdict outside the three named
        // here shows as CouldNotCheck.
        var items = reports
            .Select(r => new AreaItem(
                Name: r.Drive.Model,
                Status: r.Assessment.Verdict switch
                {
                    DriveVerdict.Good => AreaStatus.Good,
                    DriveVerdict.Watch => AreaStatus.NeedsAttention,
                    DriveVerdict.ActNow => AreaStatus.ActNow,
                    _ => AreaStatus.CouldNotCheck,
                },
                Detail: r.Assessment.Headline,
                Remedy: null,
                PrinterName: null,
                NotAnswering: false,
                IsOld: false,
                ReportsPresentState: true))
            .ToList();

        // A drive that couldn't be read says nothing either way, so it never counts against the others.
        // If none of them could be read there's nothing to say at all.
        var readable = reports.Where(r => r.Assessment.Verdict != DriveVerdict.Unknown).ToList();
        if (readable.Count == 0)
        {
            return Task.FromResult(new AreaResult(
                Area,
                AreaStatus.CouldNotCheck,
                "Couldn't check: none of your drives report their health.",
                items,
                Array.Empty<HealthFix>(),
                Array.Empty<string>()));
        }

        // Max picks the largest DriveVerdict among readable drives. The switch below treats ActNow
        // and Watch as the warning cases, and any other value falls to the healthy headlines.
        var worst = readable.Max(r => r.Assessment.Verdict);
        // Advice lines are prefixed with the drive model, giving "Model: advice", and only drives
        // at Watch or ActNow contribute.
        var advice = readable
            .Where(r => r.Assessment.Verdict is DriveVerdict.Watch or DriveVerdict.ActNow)
            .Select(r => $"{r.Drive.Model}: {r.Assessment.Advice}")
            .ToList();

        // Example: three drives where one is Unknown and two are Good gives readable 2 of reports
        // 3, a difference of 1, so the headline is "2 of 3 drives report healthy; the other can't
        // report its health." The status stays Good.
        var (status, headline) = worst switch
        {
            DriveVerdict.ActNow => (AreaStatus.ActNow, "A drive is showing signs of failing. Back up your files now."),
            DriveVerdict.Watch => (AreaStatus.NeedsAttention, "A drive is worth keeping an eye on. Make sure your files are backed up."),
            _ => readable.Count == reports.Count
                ? (AreaStatus.Good, reports.Count == 1 ? "Your drive is healthy." : "All drives are healthy.")
                : (AreaStatus.Good, reports.Count - readable.Count == 1
                    ? $"{readable.Count} of {reports.Count} drives report healthy; the other can't report its health."
                    : $"{readable.Count} of {reports.Count} drives report healthy; the others can't report their health."),
        };

        return Task.FromResult(new AreaResult(Area, status, headline, items, Array.Empty<HealthFix>(), advice));
    }

    /// <summary>
    /// The fix argument is ignored and Succeeded is false, so a caller never sees a drive as
    /// repaired.
    /// </summary>
    public Task<HealthFixOutcome> ApplyAsync(HealthFix fix, IProgress<MaintenanceMachine.Core.Progress.OperationProgress>? progress, CancellationToken cancellationToken)
        => Task.FromResult(new HealthFixOutcome(
            Succeeded: false,
            Summary: "Drive problems can't be fixed by software. Back up your files.",
            NeedsRestart: false,
            Skipped: false));
}
