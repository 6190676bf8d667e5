using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Formatting;
using System.Collections.Generic;
using System.Linq;

namespace MaintenanceMachine.App.ViewModels.Cleanup;

/// <summary>
/// One row on the Cleanup page: a category, how much there is to remove, and a checkbox.
/// </summary>
public sealed partial class CleanupCategoryItem : ObservableObject
{
    /// <summary>How many files to list under a category before saying there are more.</summary>
    private const int FilesShown = 50;

    public CleanupCategoryItem(CategoryScanResult scan)
    {
        Scan = scan;
        // IsAvailable reads only Category, so it works before the other properties are set. An
        // unavailable category starts unticked even when selected by default.
        IsSelected = scan.Category.SelectedByDefault && IsAvailable;

        if (!IsAvailable)
        {
            SizeText = "Not available";
            CountText = string.Empty;
            Notes = [scan.Category.UnavailableReason!];
            LargestFiles = Array.Empty<string>();
            // Returning early leaves MoreFilesText null and HasFiles false for an unavailable row.
            return;
        }

        SizeText = ByteSize.Format(scan.RemovableBytes);
        // Recycle Bin rows count items; every other kind counts files.
        CountText = Plural(scan.RemovableCount, scan.Category.Kind == CleanupKind.RecycleBin ? "item" : "file");

        var notes = new List<string>();

        if (scan.Kept.Count > 0)
        {
            notes.Add($"{Plural(scan.Kept.Count, "file")} ({ByteSize.Format(scan.KeptBytes)}) will be kept because " +
                      $"{(scan.Kept.Count == 1 ? "it" : "they")} can't be removed right now");
        }

        if (scan.RecentCount > 0)
        {
            notes.Add($"{Plural(scan.RecentCount, "recently used file")} ({ByteSize.Format(scan.RecentBytes)}) " +
                      $"{(scan.RecentCount == 1 ? "is" : "are")} kept in case still needed");
        }

        // A Windows junction is not a cache — it is a pointer to somewhere else on the disk — so
        // counting it as "could not be read" is wrong. Say what it is and that it was deliberately
        // left alone.
        var links = scan.Unreadable.Count(u => u.Reason == CleanupReasons.LinkedFolder);
        // Example: 5 unreadable entries, 2 of them linked folders, give 3 folders "could not be
        // read" and 2 links left alone. The two notes never count the same folder.
        var genuinelyUnreadable = scan.Unreadable.Count - links;

        if (genuinelyUnreadable > 0)
        {
            notes.Add($"{Plural(genuinelyUnreadable, "folder")} could not be read and " +
                      $"{(genuinelyUnreadable == 1 ? "was" : "were")} skipped");
        }

        if (links > 0)
        {
            notes.Add($"{Plural(links, "folder")} {(links == 1 ? "is a link" : "are links")} " +
                      $"to another place on the PC and {(links == 1 ? "was" : "were")} left alone");
        }

        Notes = notes;

        // Largest first, cut to 50. The size is right-aligned in 10 characters, so the paths start
        // in one column while sizes fit that width.
        LargestFiles = scan.Removable
            .OrderByDescending(f => f.Length)
            .Take(FilesShown)
            .Select(f => $"{ByteSize.Format(f.Length),10}   {f.Path}")
            .ToList();

        // Example: 73 removable files list the 50 largest plus "…and 23 smaller files". At 50 or
        // fewer there is no extra line.
        MoreFilesText = scan.Removable.Count > FilesShown
            ? $"…and {scan.Removable.Count - FilesShown:N0} smaller files"
            : null;
    }

    public CategoryScanResult Scan { get; }

    private static string Plural(long count, string noun) => Core.Formatting.Plural.Count(count, noun);

    // ---- What the row shows ------------------------------------------------------------------

    public CleanupCategory Category => Scan.Category;
    public bool IsAvailable => Category.IsAvailable;
    public string Name => Category.Name;
    public string Description => Category.Description;
    public string? Warning => Category.Warning;
    public bool HasWarning => Warning is not null;

    public string SizeText { get; }
    public string CountText { get; }

    /// <summary>Whether there is anything under this category to remove at all.</summary>
    public bool HasJunk => IsAvailable && Scan.RemovableCount > 0;

    public IReadOnlyList<string> Notes { get; }

    public IReadOnlyList<string> LargestFiles { get; }
    public bool HasFiles => LargestFiles.Count > 0;
    public string? MoreFilesText { get; }

    /// <summary>
    /// Ticked for removal. A category that is not available can never be ticked, even if asked.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    partial void OnIsSelectedChanged(bool value)
    {
        // Setting it back to false runs this handler again with false, which does nothing, so
        // there is no loop.
        if (value && !IsAvailable)
        {
            IsSelected = false;
        }
    }

    /// <summary>Why this category is blocked, or null when it is not.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBlocked))]
    public partial string? BlockedText { get; set; }

    public bool IsBlocked => BlockedText is not null;
}
