using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.Progress;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace MaintenanceMachine.App.ViewModels.DriveHealth;

/// <summary>
/// The Drive health page.
///
/// Scanning reads the drives themselves, so the page says what it is doing while it does, and
/// sets its readings beside the manufacturer's own thresholds so the person looking can see where
/// one sits. And it gets out of the way: the buttons are disabled and the cards hidden while a read
/// is in flight, so nothing stale is on screen and the drives cannot be read twice at once.
/// </summary>
public sealed partial class DriveHealthViewModel : ObservableObject
{
    /// <summary>How the exported report is written: indented, so a person can read it too.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _exportFolder;
    private readonly DriveHealthScanner _scanner;

    private readonly ILogger<DriveHealthViewModel> _logger;

    public DriveHealthViewModel(DriveHealthScanner scanner, ILogger<DriveHealthViewModel> logger, string? exportFolder = null)
    {
        _scanner = scanner;
        _logger = logger;
        _exportFolder = exportFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Maintenance Machine");
    }

    /// <summary>One card for each drive the PC has.</summary>
    public ObservableCollection<DriveCardItem> Drives { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(ExportCommand))]
    [NotifyPropertyChangedFor(nameof(ShowDrives))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Which drive, and what it is saying, while it says it — null while nothing is happening.
    /// </summary>
    [ObservableProperty]
    public partial ProgressTracker? Tracker { get; set; }

    /// <summary>What the page says it found.</summary>
    [ObservableProperty]
    public partial string Summary { get; set; } = string.Empty;

    /// <summary>Where the last export was written; null until one is made.</summary>
    [ObservableProperty]
    public partial string? ExportMessage { get; set; }

    /// <summary>
    /// Whether a read has finished at least once. Until it has, the page is not yet wrong — it has
    /// not looked — so it waits for the person to ask rather than reporting that the PC has no
    /// drives.
    /// </summary>
    [ObservableProperty]
    public partial bool HasLoaded { get; private set; }

    /// <summary>
    /// Only IsBusy raises change notice for this. Changes to Drives don't, so it is re-read when
    /// IsBusy turns false at the end of a scan.
    /// </summary>
    public bool ShowDrives => !IsBusy && Drives.Count > 0;

    // ---- Scanning ----------------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task RefreshAsync()
    {
        // IsBusy goes first: it disables both commands through CanAct and hides the cards, so a
        // second scan or an export can't start mid-read.
        IsBusy = true;
        ExportMessage = null;

        var tracker = new ProgressTracker("Finding drives");
        Tracker = tracker;

        try
        {
            // Off the UI thread: reading a drive's health records is real disk and driver work,
            // and running it here would freeze the page.
            var reports = await Task.Run(() => _scanner.Scan(tracker));

            // The old cards stay in the list until the scan returns, hidden while busy. The await
            // resumes on the captured context, so Drives is changed from the thread that started
            // the scan.
            Drives.Clear();
            foreach (var report in reports)
            {
                Drives.Add(new DriveCardItem(report));
                _logger.LogInformation("Drive {Number} {Model}: {Channel}, {Verdict}",
                    report.Drive.Number, report.Drive.Model, report.Raw.Channel, report.Assessment.Verdict);
            }

            Summary = BuildSummary(reports);
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or IOException)
        {
            _logger.LogError(ex, "Drive health scan failed");
            Drives.Clear();
            Summary = "Your drives couldn't be listed: " + ex.Message;
        }
        finally
        {
            // This runs after success or any exception, so the page never stays busy. HasLoaded is
            // set even on failure, so the error summary shows instead of the first-visit prompt.
            HasLoaded = true;
            Tracker = null;
            IsBusy = false;
        }
    }

    // ---- Export ------------------------------------------------------------------------------------

    /// <summary>Writes the whole of what was read to a .json the person keeps or emails.</summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Export()
    {
        // The time has no colon because Windows file names can't contain one. WriteAllText
        // replaces an existing file, so a second export in the same minute replaces the first.
        var path = Path.Combine(_exportFolder, $"Drive health {DateTime.Now:yyyy-MM-dd HHmm}.json");

        var export = new
        {
            Program = "Maintenance Machine",
            Version = typeof(DriveHealthViewModel).Assembly.GetName().Version?.ToString(3), // the App's assembly, without loading WPF
            GeneratedAt = DateTimeOffset.Now,
            Drives = Drives.Select(card => new
            {
                card.Report.Drive.Number,
                card.Report.Drive.Model,
                card.Report.Drive.Firmware,
                // Only the last four characters: in a file a person sends to strangers the full
                // serial is the one field that cannot be taken back.
                SerialNumber = card.Report.Drive.SerialNumber is { Length: > 4 } serial ? serial[^4..] : null,
                Bus = card.Report.Drive.Bus.ToString(),
                Media = card.Report.Drive.Media.ToString(),
                card.Report.Drive.SizeBytes,
                card.Report.Drive.IsNvme,
                card.Report.Drive.IsRaidVolume,
                RaidVolume = card.Report.Drive.RaidMember?.VolumeNumber,

                Interface = card.Report.Raw.Channel.ToString(),
                card.Report.Raw.UnavailableReason,

                Verdict = card.Report.Assessment.Verdict.ToString(),
                card.Report.Assessment.Reasons,

                Readings = card.AllReadings,

                // As hex, so the reading can be re-derived from the raw bytes.
                SmartData = Hex(card.Report.Raw.SmartData),
                SmartThresholds = Hex(card.Report.Raw.SmartThresholds),
                NvmeLog = Hex(card.Report.Raw.NvmeLog)
            })
        };

        try
        {
            Directory.CreateDirectory(_exportFolder);
            File.WriteAllText(path, JsonSerializer.Serialize(export, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A redirected, read-only or offline Documents folder: say so on the page rather than crash.
            _logger.LogError(ex, "Drive health export to {Path} failed", path);
            ExportMessage = "Couldn't save the report: " + ex.Message;
            // This skips the success message and the Explorer step.
            return;
        }

        ExportMessage = "Saved to " + path;
        _logger.LogInformation("Drive health exported to {Path}", path);

        // Select it in Explorer — exporting a file the person cannot find again is not an export.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private bool CanAct() => !IsBusy;

    private static string? Hex(byte[]? bytes) => bytes is null ? null : Convert.ToHexString(bytes);

    /// <summary>
    /// What the page says it found, out loud — the same words read without the cards.
    /// </summary>
    private static string BuildSummary(IReadOnlyList<DriveReport> reports)
    {
        // An empty scan still counts as loaded, which tells it apart from never having scanned.
        if (reports.Count == 0)
        {
            return "No drives were found.";
        }

        var replace = reports.Count(r => r.Assessment.Verdict == DriveVerdict.ActNow);
        var watch = reports.Count(r => r.Assessment.Verdict == DriveVerdict.Watch);
        var unreadable = reports.Count(r => r.Assessment.Verdict == DriveVerdict.Unknown);

        // The worst group wins. With one ActNow and two Watch the summary mentions only the ActNow
        // drive. Unreadable drives are only mentioned when nothing needs attention.
        if (replace > 0)
        {
            return (replace == 1 ? "1 drive needs" : $"{replace} drives need") +
                   " attention now. Back up its files first.";
        }

        if (watch > 0)
        {
            return (watch == 1 ? "1 drive is" : $"{watch} drives are") + " worth keeping an eye on.";
        }

        // Nothing was actually read, and "healthy" would be a statement about a state nobody
        // looked at.
        if (unreadable == reports.Count)
        {
            return reports.Count == 1
                ? "Your drive's health couldn't be read."
                : $"The health of your {reports.Count} drives couldn't be read.";
        }

        if (unreadable > 0)
        {
            // With 3 drives and 1 unreadable this reads "2 of 3 drives checked and healthy. 1
            // couldn't be read."
            return $"{reports.Count - unreadable} of {reports.Count} drives checked and healthy. " +
                   $"{unreadable} couldn't be read.";
        }

        return reports.Count == 1
            ? "Your drive is healthy."
            : $"All {reports.Count} drives are healthy.";
    }
}
