using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.DriveHealth;
using MaintenanceMachine.App.Views.Pages;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Core.SystemInfo;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.ViewModels.SystemInfo;

/// <summary>
/// A PC's specification, readable in plain English, with a copy and save report.
/// Personal details are left out of the report unless the tech ticks the box.
/// </summary>
public sealed partial class SystemInfoViewModel : ObservableObject
{
    private const string NotAvailable = "Not available";

    private readonly ISystemInfoSource _source;
    private readonly IClipboardService _clipboard;
    private readonly IFileSaveService _files;
    private readonly AppNavigator _navigator;
    private readonly ILastRepairStore? _lastRepair;
    private readonly IStateStore<LastNetworkCheck>? _lastNetwork;
    private readonly DriveHealthViewModel? _driveHealth;
    private readonly TimeProvider _time;
    private readonly ILogger<SystemInfoViewModel> _logger;
    private SystemSnapshot? _snapshot;

    // Evaluated each time the report is built, not once here: a key entered
    // after this page has loaded must still reach a report copied later.
    private readonly Func<string>? _licenseState;

    public SystemInfoViewModel(
        ISystemInfoSource source,
        IClipboardService clipboard, IFileSaveService files, AppNavigator navigator,
        ILogger<SystemInfoViewModel> logger,
        ILastRepairStore? lastRepair = null, IStateStore<LastNetworkCheck>? lastNetwork = null,
        DriveHealthViewModel? driveHealth = null, TimeProvider? time = null,
        Func<string>? licenseState = null)
    {
        _licenseState = licenseState;
        _source = source;
        _clipboard = clipboard;
        _files = files;
        _navigator = navigator;
        _logger = logger;
        _lastRepair = lastRepair;
        _lastNetwork = lastNetwork;
        _driveHealth = driveHealth;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>What runs the PC, on screen.</summary>
    public ObservableCollection<InfoSection> Sections { get; } = new();

    /// <summary>Findings about this PC worth knowing.</summary>
    public ObservableCollection<Insight> Insights { get; } = new();

    [ObservableProperty] public partial string ProcessorText { get; set; } = string.Empty;
    [ObservableProperty] public partial string MemoryText { get; set; } = string.Empty;
    [ObservableProperty] public partial string GraphicsText { get; set; } = string.Empty;
    [ObservableProperty] public partial string StorageText { get; set; } = string.Empty;

    /// <summary>True while the PC is being read.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoaded))]
    public partial bool IsBusy { get; set; }

    public bool IsLoaded => !IsBusy && _snapshot is not null;

    [ObservableProperty] public partial string PcName { get; set; } = string.Empty;
    [ObservableProperty] public partial string WindowsLine { get; set; } = string.Empty;

    /// <summary>Whether there are any findings to show.</summary>
    public bool HasInsights => Insights.Count > 0;

    [ObservableProperty] public partial bool IncludePersonal { get; set; }

    /// <summary>Set after copying or saving, so the tech knows whether it worked.</summary>
    [ObservableProperty] public partial string? ReportMessage { get; set; }

    /// <summary>Reads the PC, unless it has already been read or is being read.</summary>
    public async Task LoadAsync()
    {
        // A page visited again keeps its earlier reading; only the Refresh command reads again.
        // The IsBusy check stops a second read while one is still running.
        if (_snapshot is null && !IsBusy)
            await RefreshAsync();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        // This clears an earlier copy or save message, so it can't seem to describe the new
        // reading.
        ReportMessage = null;
        try
        {
            // WMI is slow (activation alone takes seconds): read off the screen thread.
            var pc = await Task.Run(_source.Read);
            // Show runs before the snapshot is stored. If it throws, the report keeps using the
            // last reading that was fully shown, or stays unavailable.
            Show(pc);
            _snapshot = pc;
            // IsLoaded depends on the _snapshot field, and setting a field raises nothing, so the
            // change is announced here.
            OnPropertyChanged(nameof(IsLoaded));
        }
        catch (Exception ex)
        {
            // A failed read keeps any earlier snapshot, so copy and save still work from the last
            // good reading.
            _logger.LogError(ex, "Couldn't read the PC's specification.");
            ReportMessage = "This PC's specification couldn't be read just now.";
        }
        finally
        {
            // This is in finally so the busy state always ends. Through NotifyPropertyChangedFor
            // it also refreshes IsLoaded.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyReport()
    {
        var report = BuildReport();
        // Before the first successful read there is no report, and the current message is left as
        // it is.
        if (report is null) return;

        ReportMessage = _clipboard.SetText(report)
            ? IncludePersonal
                ? "Copied, including your PC name, user name and serial numbers."
                : "Copied. Paste it into an email or chat. Personal details are left out."
            : "The report couldn't be copied. Try again in a moment.";
    }

    [RelayCommand]
    private void SaveReport()
    {
        var report = BuildReport();
        if (report is null) return;

        // The date uses the invariant culture and the local day. The name gets the same
        // year-month-day digits whatever the PC's language.
        var name = "Maintenance Machine report " + _time.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt";
        var saved = _files.SaveText(name, report);

        // A null path clears the message instead of claiming the file was saved.
        ReportMessage = saved is null ? null : "Saved to " + saved;
    }

    [RelayCommand]
    private void InsightAction(Insight insight)
    {
        // The only action here: freeing space on a nearly full Windows drive, which Cleanup does.
        if (insight.Action == global::MaintenanceMachine.Core.SystemInfo.InsightAction.OpenCleanup)
            _navigator.Navigate(typeof(CleanupPage));
    }

    /// <summary>
    /// The report that can be pasted into an email or a support chat.
    /// Null until the PC has been read.
    /// </summary>
    public string? BuildReport()
        => _snapshot is null ? null
            : SupportReport.Build(_snapshot, SystemInsights.For(_snapshot, _time.GetUtcNow()),
                LatestResults(), _time.GetUtcNow(), IncludePersonal, _licenseState?.Invoke());

    /// <summary>The report with personal details explicitly left out or put in.</summary>
    public string? BuildReport(bool includePersonal)
        => _snapshot is null ? null
            : SupportReport.Build(_snapshot, SystemInsights.For(_snapshot, _time.GetUtcNow()),
                LatestResults(), _time.GetUtcNow(), includePersonal, _licenseState?.Invoke());

    /// <summary>
    /// What the tools said most recently - so the support report answers both
    /// halves of a ticket, not only how the PC was built.
    /// </summary>
    private List<string> LatestResults()
    {
        // One "now" for every line, so all the "how long ago" texts in a report are measured from
        // the same moment.
        var now = _time.GetUtcNow();
        var lines = new List<string>();

        // Each store is optional. A missing store, or one with nothing saved yet, adds no line
        // rather than an empty one.
        var repair = _lastRepair?.Load();
        if (repair is not null)
            lines.Add("Windows repair: " + repair.Verdict + " · " + repair.Describe(now));

        var network = _lastNetwork?.Load();
        if (network is not null)
            lines.Add("Network: " + network.Describe(now));

        // If there is no drive-health model, ?? [] makes this add nothing instead of throwing.
        foreach (var drive in _driveHealth?.Drives ?? [])
            lines.Add($"Drive health: {drive.Name}: {drive.VerdictText} ({drive.Headline})");

        return lines;
    }

    private void Show(SystemSnapshot pc)
    {
        // One "now" for the whole screen, so every reading compares to the same
        // moment - and is deterministic under test.
        var now = _time.GetUtcNow();

        PcName = pc.Pc.DisplayName;
        WindowsLine = SystemText.Windows(pc.Windows);
        ProcessorText = SystemText.Processor(pc.Processor);
        MemoryText = SystemText.Memory(pc);
        // An empty graphics or drive list shows "Not available" rather than a blank summary.
        GraphicsText = pc.Graphics.Count == 0
            ? NotAvailable
            : string.Join(Environment.NewLine, pc.Graphics.Select(SystemText.Graphics));
        StorageText = pc.Volumes.Count == 0
            ? NotAvailable
            : string.Join(Environment.NewLine, pc.Volumes.Select(SystemText.Volume));

        Insights.Clear();
        foreach (var insight in SystemInsights.For(pc, now))
            Insights.Add(insight);
        // HasInsights is computed and not observable, so the view is told after the list has been
        // refilled.
        OnPropertyChanged(nameof(HasInsights));

        // Clearing first makes a refresh replace the sections instead of adding a second copy.
        Sections.Clear();

        Sections.Add(new InfoSection("Windows", new[]
        {
            new InfoRow("Edition", SystemText.Windows(pc.Windows)),
            new InfoRow("Activated", SystemText.YesNo(pc.Windows.Activated, "Yes", "No")),
            new InfoRow("Installed", SystemText.Date(pc.Windows.InstalledAt)),
            new InfoRow("Running for", SystemText.Uptime(pc.Windows.LastBoot, now)),
        }));

        // The layout is worked out once and used for both the rows and the note, so they can't
        // disagree.
        var layout = MemoryLayout.For(pc.Memory);
        Sections.Add(new InfoSection("Memory",
            [
                new InfoRow("Total", SystemText.MemoryTotal(pc)),
                .. SystemText.MemorySlots(pc) is { } slotsText ? new[] { new InfoRow("Slots", slotsText) } : Array.Empty<InfoRow>(),
                .. SystemText.BuiltInMemory(layout) is { } builtIn ? new[] { new InfoRow("Built into the board", builtIn) } : Array.Empty<InfoRow>(),
                .. layout.Sticks.Select((m, i) => new InfoRow($"Stick {i + 1}", SystemText.Stick(m))),
                .. (layout.IsEmpty ? new[] { new InfoRow("Sticks", NotAvailable) } : Array.Empty<InfoRow>()),
            ], Note: SystemText.MemoryNote(layout),
            Technical: pc.Memory.Count == 0 ? null
                : pc.Memory.Select(SystemText.MemoryEntry).ToList()));

        Sections.Add(new InfoSection("Graphics", pc.Graphics.Count == 0
            ? new List<InfoRow> { new("Graphics", NotAvailable) }
            : pc.Graphics.SelectMany(g => new[]
            {
                new InfoRow(g.Name ?? NotAvailable, g.MemoryBytes is { } memory ? SystemInsights.Gb(memory) + " graphics memory" : NotAvailable),
                new InfoRow("Driver", g.DriverVersion is null ? NotAvailable
                    : g.DriverVersion + " (" + SystemText.Date(g.DriverDate) + ")"),
            }).ToList()));

        Sections.Add(new InfoSection("Drives", pc.Volumes.Count == 0
            ? new List<InfoRow> { new("Drives", NotAvailable) }
            : pc.Volumes.Select(v =>
            {
                // Trim removes the trailing space left when a drive has no label.
                var name = (v.Letter + " " + v.Label).Trim();
                return new InfoRow(name, SystemInsights.Gb(v.FreeBytes) + " free of "
                    + SystemInsights.Gb(v.TotalBytes) + " · " + v.FileSystem
                    + (v.IsWindowsDrive ? " · Windows" : string.Empty));
            }).ToList()));

        Sections.Add(new InfoSection("Motherboard and BIOS", new[]
        {
            new InfoRow("Motherboard", string.Join(" ", new[] { pc.Pc.BoardMaker, pc.Pc.BoardModel }.Where(s => !string.IsNullOrWhiteSpace(s)))
                is { Length: > 0 } board ? board : NotAvailable),
            new InfoRow("BIOS version", pc.Bios.Version ?? NotAvailable),
            new InfoRow("BIOS date", SystemText.Date(pc.Bios.ReleaseDate)),
        }));

        Sections.Add(new InfoSection("Security",
        [
            new InfoRow("TPM (security chip)", SystemText.Tpm(pc.Security)),
            new InfoRow("Secure Boot", SystemText.YesNo(pc.Security.SecureBoot, "On", "Off")),
            .. pc.Security.BitLocker.Count == 0
                ? [new InfoRow(SystemText.EncryptionName(pc.Windows), NotAvailable)]
                : pc.Security.BitLocker.Select(v => new InfoRow(
                    SystemText.EncryptionName(pc.Windows) + " " + v.Letter,
                    SystemText.Encryption(v))),
        ]));
    }
}
