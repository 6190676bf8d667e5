namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// The junk categories the Cleanup page and Check my PC offer: temporary files, the browsers' caches, old update
/// files, queued error reports and the Recycle Bin. Built afresh for each scan, so a browser installed or a
/// profile added since the last one is seen.
/// </summary>
public static class CleanupCatalog
{
    /// <summary>
    /// Temporary and downloaded update files younger than this may belong to an installer or an update still at
    /// work, so they stay until a later clean.
    /// </summary>
    public static readonly TimeSpan RecentlyUsed = TimeSpan.FromDays(7);

    /// <summary>The categories, in the order the page lists them.</summary>
    /// <param name="fs">Looks for the browsers' data folders and profiles.</param>
    public static IReadOnlyList<CleanupCategory> Categories(ICleanupFileSystem fs)
    {
        // GetFolderPath gives an empty string where the system defines no such folder. In keeps it
        // empty and Locations drops it, so no root turns into a bare relative path like "Temp".
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        return
        [
            new CleanupCategory
            {
                Id = "temp",
                Name = "Temporary files",
                Description = "Files programs and Windows set aside while working and never removed.",
                Locations = Locations(RecentlyUsed, Path.GetTempPath(), In(windows, "Temp")),
            },
            Browser(fs, "edge", "Microsoft Edge", "msedge", In(local, @"Microsoft\Edge\User Data"), IsChromiumProfile, "Cache", "Code Cache"),
            Browser(fs, "chrome", "Google Chrome", "chrome", In(local, @"Google\Chrome\User Data"), IsChromiumProfile, "Cache", "Code Cache"),
            Browser(fs, "firefox", "Firefox", "firefox", In(local, @"Mozilla\Firefox\Profiles"), _ => true, "cache2"),
            new CleanupCategory
            {
                Id = "windows-update",
                Name = "Old Windows Update files",
                Description = "Updates Windows downloaded to install. Windows fetches them again if it ever needs them.",
                Locations = Locations(RecentlyUsed, In(windows, @"SoftwareDistribution\Download")),
            },
            new CleanupCategory
            {
                Id = "error-reports",
                Name = "Queued error reports",
                Description = "Reports about programs that stopped working, waiting to be sent to Microsoft.",
                SelectedByDefault = false,
                Locations = Locations(TimeSpan.Zero, In(programData, @"Microsoft\Windows\WER\ReportQueue"),
                    In(local, @"Microsoft\Windows\WER\ReportQueue")),
            },
            new CleanupCategory
            {
                Id = "recycle-bin",
                Name = "Recycle Bin",
                Description = "Files you deleted earlier, on every drive.",
                Kind = CleanupKind.RecycleBin,
                Warning = "Files in the Recycle Bin are gone for good once it is emptied. Look in it first if you might want something back.",
            },
        ];
    }

    /// <summary>
    /// A browser's cache folders in each of its profiles. The browser must be closed, as it holds them open; a
    /// browser with no data folder is not installed here and is shown as such.
    /// </summary>
    private static CleanupCategory Browser(ICleanupFileSystem fs, string id, string program, string process,
        string profiles, Func<string, bool> isProfile, params string[] caches)
    {
        var category = new CleanupCategory
        {
            Id = id,
            Name = program + " cache",
            Description = $"Copies of web pages and pictures {program} keeps to open sites faster. It fetches them again when needed.",
            RequiresClosed = [process],
            RequiresClosedName = program,
        };

        // An empty path here comes from In when the system has no local application data folder.
        // That is treated the same as the browser not being installed.
        if (profiles.Length == 0 || !fs.DirectoryExists(profiles))
        {
            return category with { UnavailableReason = program + " is not installed on this PC" };
        }

        // These locations keep MinAge at zero, so cache files of any age are eligible. Requiring
        // the browser to be closed stands in for the age rule.
        return category with
        {
            Locations = Subfolders(fs, profiles)
                .Where(profile => isProfile(Path.GetFileName(profile)))
                .SelectMany(profile => caches.Select(cache => new CleanupLocation(Path.Combine(profile, cache))))
                .ToList(),
        };
    }

    /// <summary>Chromium keeps its profiles as "Default" and "Profile 1", "Profile 2"…, beside folders of its own.</summary>
    private static bool IsChromiumProfile(string name) =>
        name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal);

    /// <summary>The real subfolders, not links; a folder that cannot be read has none to offer.</summary>
    private static List<string> Subfolders(ICleanupFileSystem fs, string folder)
    {
        try
        {
            // Links are passed over, so a profile folder that points elsewhere cannot carry
            // cleaning outside User Data.
            return fs.GetEntries(folder).Where(e => e.IsDirectory && !e.IsReparsePoint).Select(e => e.Path).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The category stays available but has no locations, so its scan finds nothing.
            return [];
        }
    }

    /// <summary>A folder under a known one, or empty where the system names no such folder.</summary>
    private static string In(string known, string relative) =>
        known.Length == 0 ? string.Empty : Path.Combine(known, relative.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>
    /// Empty roots are dropped. A category whose roots are all empty finds nothing. A MinAge of
    /// zero means no age rule.
    /// </summary>
    private static IReadOnlyList<CleanupLocation> Locations(TimeSpan minAge, params string[] roots) =>
        roots.Where(root => root.Length > 0).Select(root => new CleanupLocation(root, MinAge: minAge)).ToList();
}
