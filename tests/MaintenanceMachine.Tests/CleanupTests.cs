/*
 * Runs junk cleanup end to end through the page's view model. The view model is built from the
 * real AddCleanup registrations, with replays swapped in for the Recycle Bin, the running-programs
 * check and the licence. It works on real files the tests create under a private temp root and
 * under a browser profile folder. The constructor points TMPDIR into that root, and Dispose
 * restores it and deletes both trees. TMPDIR is process-wide, which relies on xUnit running one
 * class's tests one after another. The later tests call the scanner, executor, file system adapter
 * and history directly, to pin down single rules.
 */
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Cleanup;
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.Results;
using MaintenanceMachine.Platform.Cleanup;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// Junk cleanup through the page's model and the real file system adapter, on a folder tree of the test's own:
/// the temporary folder points into it and Edge's data sits under the test's Local AppData. The Recycle Bin, the
/// running programs and the licence are replayed.
/// </summary>
public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// Byte count of one mebibyte, used for the Recycle Bin sizes; 4 * MB is 4,194,304 bytes.
    /// </summary>
    private const long MB = 1024 * 1024;
    /// <summary>
    /// Write time given to files meant to look old. Thirty days back is old enough for the scan to
    /// treat them as junk, while today.tmp, left at the current time, is kept. It is static, so all
    /// files in a run share one instant, which the history test needs when it compares times.
    /// </summary>
    private static readonly DateTime LastMonth = DateTime.UtcNow.AddDays(-30);

    /// <summary>
    /// Read when the instance is made and put back in Dispose; null means TMPDIR was unset, and
    /// setting null removes it again.
    /// </summary>
    private readonly string? _tmpBefore = Environment.GetEnvironmentVariable("TMPDIR");
    /// <summary>
    /// Field initialisers run before the constructor body, so the root exists before TMPDIR is
    /// redirected into it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mm-cleanup-").FullName;
    private readonly string _temp;
    /// <summary>
    /// Sits under the real Local AppData, where the cleanup catalog looks for browser data; tests
    /// build profiles beneath it.
    /// </summary>
    private readonly string _edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge");
    /// <summary>
    /// Shared with the provider that Page builds, so a test can set what the bin holds and later
    /// read how often it was emptied.
    /// </summary>
    private readonly BinReplay _bin = new();
    /// <summary>
    /// Same instance the page's services see, so flags a test flips mid-run change what the page
    /// observes next.
    /// </summary>
    private readonly ProgramReplay _programs = new();

    public CleanupTests()
    {
        // The temp folder lives inside _root, so the single recursive delete in Dispose removes
        // every temp file a test made.
        _temp = Directory.CreateDirectory(Path.Combine(_root, "temp")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _tmpBefore);
        // Also takes the photos folder and anything the cleaning left behind.
        Directory.Delete(_root, recursive: true);
        // Checked first because tests that build no browser profile never create this folder.
        if (Directory.Exists(_edge)) Directory.Delete(_edge, recursive: true);
    }

    /// <summary>
    /// Junk adds up to 1000 + 500 + 2000 = 3500 bytes: the two old temp files and the Default
    /// profile's cache. today.tmp is kept for being new. The photo survives because the second
    /// profile's Cache is a symbolic link onto its folder. The bin's 4 MB stay because its row is
    /// unticked, so Empty is never called.
    /// </summary>
    [Fact]
    public async Task Scan_untick_and_clean_removes_the_ticked_junk_and_keeps_the_rest()
    {
        var setup = Make(_temp, "setup.tmp", 1000);
        var log = Make(_temp, "app/log.txt", 500);
        var today = Make(_temp, "today.tmp", 700, old: false);
        var cache = Make(EdgeProfile("Default"), "Cache/data_1", 2000);
        var photo = Make(_root, "photos/holiday.jpg", 300);
        // The link points outside any junk folder; cleaning through it would delete the photo, so
        // the scan must note it and leave it alone.
        Directory.CreateSymbolicLink(Path.Combine(EdgeProfile("Profile 1"), "Cache"), Path.GetDirectoryName(photo)!);
        _bin.Contents = (4 * MB, 2);
        var page = Page();

        await page.ScanCommand.ExecuteAsync(null);
        Assert.Contains("1 folder is a link to another place on the PC and was left alone", Row(page, "edge").Notes);
        // Unticking comes after the scan and before Clean, so selection alone decides what is
        // cleaned.
        Row(page, "recycle-bin").IsSelected = false;
        await page.CleanCommand.ExecuteAsync(null);

        Assert.True(page.IsDone);
        Assert.Equal("Freed " + ByteSize.Format(3500), page.Headline);
        Assert.False(File.Exists(setup) || File.Exists(log) || File.Exists(cache));
        // The app subfolder is gone too, not just the file inside it.
        Assert.False(Directory.Exists(Path.GetDirectoryName(log)));
        Assert.True(File.Exists(today) && File.Exists(photo));
        Assert.Equal(0, _bin.Emptied);
    }

    /// <summary>
    /// Every command that could clean or close programs is tried, with the browser running and
    /// willing to close. Without a licence the page stays on review, both files and the bin are
    /// untouched, and no close request is sent.
    /// </summary>
    [Fact]
    public async Task Without_a_licence_no_way_of_cleaning_removes_or_closes_anything()
    {
        var junk = Make(_temp, "setup.tmp", 1000);
        var cache = Make(EdgeProfile("Default"), "Cache/data_1", 2000);
        _bin.Contents = (MB, 1);
        _programs.Running = _programs.Windowed = _programs.WindowsCloseWhenAsked = true;
        var page = Page(licensed: false);
        await page.ScanCommand.ExecuteAsync(null);

        await page.CleanCommand.ExecuteAsync(null);
        await page.CloseProgramsAndCleanCommand.ExecuteAsync(null);
        await page.StopBackgroundAndCleanCommand.ExecuteAsync(null);
        await page.CleanWithoutProgramsCommand.ExecuteAsync(null);

        Assert.True(page.IsReview);
        Assert.True(File.Exists(junk) && File.Exists(cache));
        Assert.Equal(0, _bin.Emptied);
        Assert.Equal(0, _programs.CloseRequests);
    }

    /// <summary>
    /// With windows that close when asked and a background stop that works, one Close and clean
    /// finishes: the prompt is gone and the cache deleted.
    /// </summary>
    [Fact]
    public async Task Close_and_clean_cleans_once_the_browser_has_closed()
    {
        var (page, cache) = await PromptedToCloseEdge(windowsClose: true, stopWorks: true);

        await page.CloseProgramsAndCleanCommand.ExecuteAsync(null);

        Assert.True(page.IsDone);
        Assert.False(page.ShowClosePrompt || File.Exists(cache));
    }

    /// <summary>
    /// Windows refuse to close, so the replay stays windowed. The page names the program as still
    /// open and offers no background stop while a window remains.
    /// </summary>
    [Fact]
    public async Task A_window_that_stays_open_is_named_and_nothing_is_cleaned()
    {
        var (page, cache) = await PromptedToCloseEdge(windowsClose: false, stopWorks: true);

        await page.CloseProgramsAndCleanCommand.ExecuteAsync(null);

        Assert.True(page.IsReview && page.ShowClosePrompt);
        Assert.Equal("Microsoft Edge is still open", page.ClosePromptTitle);
        Assert.False(page.OfferBackgroundStop);
        Assert.True(File.Exists(cache));
    }

    /// <summary>
    /// Windows close but the background stop fails at first, so the page moves to the background
    /// prompt. Setting StopWorks then lets StopBackgroundAndClean end the process and finish.
    /// </summary>
    [Fact]
    public async Task A_browser_left_running_in_the_background_is_stopped_when_asked_and_then_cleaned()
    {
        var (page, cache) = await PromptedToCloseEdge(windowsClose: true, stopWorks: false);

        await page.CloseProgramsAndCleanCommand.ExecuteAsync(null);
        Assert.True(page.OfferBackgroundStop);
        Assert.Equal("Microsoft Edge is still running in the background", page.ClosePromptTitle);
        Assert.True(File.Exists(cache));

        _programs.StopWorks = true;
        await page.StopBackgroundAndCleanCommand.ExecuteAsync(null);

        Assert.True(page.IsDone);
        Assert.False(File.Exists(cache));
    }

    [Fact]
    public async Task Cleaning_without_closing_says_which_program_held_its_files_back()
    {
        // Without a display name the executor names the processes; the page must read the reason in that form.
        var junk = Make(_temp, "setup.tmp", 1000);
        var cache = Make(EdgeProfile("Default"), "Cache/data_1", 2000);
        _programs.Running = _programs.Windowed = true;
        // Clearing RequiresClosedName on every category with a with-expression, and registering
        // the list as the catalog factory, makes the executor word its reason with process names.
        var page = Page(catalog: () => CleanupCatalog.Categories(new CleanupFileSystem())
            .Select(c => c with { RequiresClosedName = null }).ToList());
        await page.ScanCommand.ExecuteAsync(null);
        await page.CleanCommand.ExecuteAsync(null);
        // Plain Clean stops at the close prompt first, because the browser has a visible window.
        Assert.True(page.ShowClosePrompt);

        // This path cleans around the running program: the temp file goes, the cache stays, and no
        // close request is sent.
        await page.CleanWithoutProgramsCommand.ExecuteAsync(null);

        Assert.True(page.IsDone);
        Assert.False(File.Exists(junk));
        Assert.True(File.Exists(cache));
        Assert.Contains("was left because Microsoft Edge cache was open", page.Subline);
        Assert.Equal(0, _programs.CloseRequests);
    }

    /// <summary>
    /// The bin is read as a (bytes, items) tuple and must land in the scan in that order. Emptying
    /// leaves 1 MB and one item behind, so the report credits 5 MB − 1 MB = 4 MB. The remainder
    /// becomes a skipped item with NotEmptied.
    /// </summary>
    [Fact]
    public void The_Recycle_Bin_is_read_as_size_then_count_when_scanned_and_when_emptied()
    {
        var fs = new CleanupFileSystem();
        var history = new CleanupHistory();
        var bin = new BinReplay { Contents = (5 * MB, 3), AfterEmpty = (MB, 1) };
        var category = CleanupCatalog.Categories(fs).Single(c => c.Kind == CleanupKind.RecycleBin);

        var scan = new CleanupScanner(fs, bin, history).Scan([category]);
        Assert.Equal((5 * MB, 3), (scan.RemovableBytes, scan.RemovableCount));

        var report = new CleanupExecutor(fs, bin, history, _programs).Clean(scan).Categories[0].Report;
        Assert.Equal(4 * MB, report.SucceededBytes);
        Assert.Equal(CleanupReasons.NotEmptied, report.Items.Single(i => i.Outcome == ItemOutcome.Skipped).Reason);
    }

    [Fact]
    public void A_file_that_changed_since_the_scan_is_refused_and_kept()
    {
        var path = Make(_temp, "setup.tmp", 1000);
        var scanned = new CleanupFile(path, 1000, LastMonth, _temp);
        // The scanned record says 1000 bytes and last month's write time; appending four bytes
        // changes both.
        File.AppendAllText(path, "more");

        // DeleteFile compares the file with what was scanned and refuses, rather than deleting
        // something different.
        var refused = Assert.Throws<UnsafeToDeleteException>(() => new CleanupFileSystem().DeleteFile(scanned));

        Assert.Equal(CleanupReasons.ChangedSinceScan, refused.Reason);
        Assert.True(File.Exists(path));
    }

    /// <summary>
    /// A refusal saved by one history is seen by a fresh instance, which is what carries it across
    /// runs. It matches only the same size and write time; 11 bytes at the current time counts as a
    /// different file.
    /// </summary>
    [Fact]
    public void A_refused_file_is_remembered_across_runs_until_it_changes()
    {
        var path = Make(_temp, "locked.dat", 10);
        var history = new CleanupHistory();
        history.RecordRefused(path, 10, LastMonth);
        history.Save();

        var next = new CleanupHistory();

        Assert.True(next.WasRefused(path, 10, LastMonth));
        Assert.False(next.WasRefused(path, 11, DateTime.UtcNow));
    }

    /// <summary>
    /// Builds the page from the real registrations with the test's licence gate, bin and program
    /// replay.
    /// </summary>
    private CleanupViewModel Page(bool licensed = true, Func<IReadOnlyList<CleanupCategory>>? catalog = null)
    {
        var services = new ServiceCollection().AddLogging().AddCleanup()
            .AddSingleton<ILicenseGate>(new LicenseGateDouble(licensed))
            .AddSingleton<IRecycleBin>(_bin)
            .AddSingleton<IProcessInspector>(_programs);
        // Registered after AddCleanup; the container resolves the last registration of a type, so
        // this factory takes precedence.
        if (catalog is not null) services.AddSingleton(catalog);
        return services.BuildServiceProvider().GetRequiredService<CleanupViewModel>();
    }

    /// <summary>Edge is open with a window over its cache, and Clean has asked to close it.</summary>
    private async Task<(CleanupViewModel Page, string Cache)> PromptedToCloseEdge(bool windowsClose, bool stopWorks)
    {
        // The cache is the only junk, so the prompt asks about exactly its 2000 bytes.
        var cache = Make(EdgeProfile("Default"), "Cache/data_1", 2000);
        _programs.Running = _programs.Windowed = true;
        (_programs.WindowsCloseWhenAsked, _programs.StopWorks) = (windowsClose, stopWorks);
        var page = Page();
        await page.ScanCommand.ExecuteAsync(null);
        await page.CleanCommand.ExecuteAsync(null);
        Assert.Equal("Close Microsoft Edge to clean " + ByteSize.Format(2000) + " more?", page.ClosePromptTitle);
        return (page, cache);
    }

    /// <summary>
    /// Single throws if the id is missing or appears twice.
    /// </summary>
    private static CleanupCategoryItem Row(CleanupViewModel page, string id) => page.Categories.Single(c => c.Category.Id == id);

    /// <summary>
    /// Creates the profile folder if needed and returns its path; repeat calls for one profile are
    /// harmless.
    /// </summary>
    private string EdgeProfile(string name) => Directory.CreateDirectory(Path.Combine(_edge, "User Data", name)).FullName;

    /// <summary>
    /// Writes a zero-filled file of the given size, creating any folders in the name, so
    /// app/log.txt makes app. The file is backdated to LastMonth unless old is false.
    /// </summary>
    private static string Make(string folder, string name, int bytes, bool old = true)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        if (old) File.SetLastWriteTimeUtc(path, LastMonth);
        return path;
    }

    /// <summary>The Recycle Bin: what it holds, and what it holds once emptied.</summary>
    private sealed class BinReplay : IRecycleBin
    {
        /// <summary>
        /// Query reports Contents. AfterEmpty defaults to (0, 0), so an emptied bin reads as empty
        /// unless a test sets otherwise.
        /// </summary>
        public (long Bytes, long Items) Contents, AfterEmpty;
        public int Emptied;

        public (long Bytes, long Items) Query() => Contents;

        /// <summary>
        /// Counts the call and swaps in the after-empty contents in one tuple assignment.
        /// </summary>
        public void Empty() => (Emptied, Contents) = (Emptied + 1, AfterEmpty);
    }

    /// <summary>One browser: open or not, with a window or not; whether its windows close when asked, and whether
    /// what is left in the background can be stopped.</summary>
    private sealed class ProgramReplay : IProcessInspector
    {
        /// <summary>
        /// Running and Windowed are the program's state now; the other two decide how it reacts to
        /// RequestClose and StopBackgroundOnly.
        /// </summary>
        public bool Running, Windowed, WindowsCloseWhenAsked, StopWorks;
        public int CloseRequests;

        public bool IsAnyRunning(IEnumerable<string> processNames) => Running;

        /// <summary>
        /// Asking to close never ends the process here. It only drops the windows when
        /// WindowsCloseWhenAsked is set, and reports success only if nothing was running.
        /// </summary>
        public bool RequestClose(IEnumerable<string> processNames, TimeSpan timeout)
        {
            CloseRequests++;
            Windowed &= !WindowsCloseWhenAsked;
            return !Running;
        }

        /// <summary>
        /// A window counts only while the process runs.
        /// </summary>
        public bool HasVisibleWindows(IEnumerable<string> processNames) => Running && Windowed;

        public bool StopBackgroundOnly(IEnumerable<string> processNames, TimeSpan timeout)
        {
            // Ends the process only when no window is left and StopWorks is set; a visible window
            // keeps it running. Returns true once nothing runs.
            Running &= Windowed || !StopWorks;
            return !Running;
        }
    }
}
