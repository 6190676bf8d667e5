using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.DriveHealth;

public sealed class DriveHealthScanner
{
    public DriveHealthScanner(IDriveHealthSource source)
    {
        _source = source;
    }

    /// <summary>
    /// Reads every drive and fills in readings, interpreted data and an
    /// assessment for each one.
    /// </summary>
    public IReadOnlyList<DriveReport> Scan(
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        progress?.Report(new OperationProgress("Finding drives"));

        var drives = _source.ListDrives();
        var reports = new List<DriveReport>();

        for (var i = 0; i < drives.Count; i++)
        {
            // Cancellation is checked only between drives, so a drive already being read finishes
            // first. The throw discards the reports gathered so far.
            cancellationToken.ThrowIfCancellationRequested();

            var drive = drives[i];
            // The percent counts drives finished before this one. With 3 drives it reports 0, 33.3
            // and 66.7, then "Done" at 100.
            progress?.Report(new OperationProgress(
                $"Reading {drive.Model}", Percent: 100.0 * i / drives.Count));

            RawHealthData raw;
            try
            {
                // A drive with no health data of its own is not read at all; it is explained.
                raw = NoHealthDataExplanation.BeforeReading(drive) is { } skipped
                    ? RawHealthData.Unavailable(skipped)
                    : _source.Read(drive);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only these exception types become an unreadable drive. Any other exception,
                // including one from the skip check, ends the whole scan.
                raw = new RawHealthData(HealthChannel.None,
                    UnavailableReason: $"The drive could not be read: {ex.Message}");
            }

            // The source came back empty-handed without saying why: say why for this kind of drive.
            if (raw.Channel == HealthChannel.None && raw.UnavailableReason is null)
            {
                // This runs after the catch too, but a caught failure already has a reason, so it
                // keeps it.
                raw = RawHealthData.Unavailable(NoHealthDataExplanation.AfterReadingFailed(drive));
            }

            var data = DriveHealthInterpreter.Interpret(drive, raw);
            reports.Add(new DriveReport(drive, raw, data, DriveHealthAnalyzer.Assess(drive, data)));
        }

        progress?.Report(new OperationProgress("Done", Percent: 100));
        return reports;
    }

    private IDriveHealthSource _source;
}
