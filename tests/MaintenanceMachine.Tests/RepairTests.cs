/*
 * Tests Windows repair at three levels. The DISM, SFC and CHKDSK output parsers are fed tool
 * output in chunks, SFC's through a VirtualScreen that replays pseudo-console repaints.
 * RepairOutcomes turns an exit code, the final text and a CBS.log section into a StepOutcome. The
 * repair page is built through AddWindowsRepair, with a Host double standing in for every Windows
 * interface and replaying recorded output per command. WindowsRepairTests clears the JSON stores
 * and the activity log before each test, because those files persist. The last tests run
 * ProcessRunner, LogWatcher, the stores and the activity log against real files and processes.
 */
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core.HealthCheck;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Problems;
using MaintenanceMachine.Platform.Repair;
using MaintenanceMachine.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// These tests need no container or files; each builds its own parser or calls RepairOutcomes with
/// literal tool text.
/// </summary>
public class RepairTests
{
    // ---- Progress: the shared Feed, DISM's bar, SFC through the pseudo console, CHKDSK's stages ----

    [Fact]
    public void Dism_bar_is_read_across_carriage_returns_and_an_escape_split_between_chunks()
    {
        // Feed returns true when a chunk completed at least one line and so updated progress; it
        // returns false when the text is held back.
        var dism = new DismOutputParser(RepairMode.Repair);

        // The bar after the last carriage return reads 5.9%; the chunk ends partway through an
        // escape sequence, whose rest arrives in the next chunk.
        Assert.True(dism.Feed("\r\nDeployment Image Servicing and Management tool\r\nVersion: 10.0.22621.2792\r\n\r\n" +
            "Image Version: 10.0.22631.3007\r\n\r\n[                           0.1%                           ]\r" +
            "[===                        5.9%                           ]\r\x1b[?2"));
        Assert.Equal(5.9, dism.Latest!.Percent);

        // "5l" finishes the escape begun in the previous chunk, so the parser must join the two
        // before stripping it; otherwise "5l[" would leak into Text.
        Assert.True(dism.Feed("5l[==========                 17.4%                          ]\x1b[?25h\r"));
        Assert.False(dism.Feed("[==========================100.0%====="));   // no line end yet: held back
        Assert.Equal(17.4, dism.Latest.Percent);

        // The held-back 100% bar is completed by this chunk, and repair mode names the step
        // "Checking and repairing the component store".
        dism.Feed("=====================] The restore operation completed successfully.\r\nThe operation completed successfully.\r\n");
        Assert.Equal(new ToolProgress("Checking and repairing the component store", 100), dism.Latest);
        Assert.DoesNotContain('\x1b', dism.Text);
        Assert.DoesNotContain("5l[", dism.Text);
    }

    [Fact]
    public void Sfc_through_the_pseudo_console_reports_progress_and_a_clean_verdict()
    {
        // The pseudo console repaints in place: a title, cursor moves onto the number, an erase that leaves the cursor.
        var screen = new VirtualScreen(120);
        // The SFC parser reads lines taken from the screen, not raw console output, because the
        // console rewrites the number in place.
        var sfc = new SfcOutputParser();
        screen.Feed("\x1b[?25l\x1b[2J\x1b[m\x1b[H\x1b]0;C:\\WINDOWS\\system32\\sfc.exe\a\x1b[?25h");
        screen.Feed("\r\nBeginning system scan.  This process will take some time.\r\n\r\n" +
            "Beginning verification phase of system scan.\r\nVerification 8% complete.");
        // CSI 5;14H puts the cursor on row 5, column 14. Row 5 is the "Verification" line, and
        // column 14 comes just after "Verification " (13 characters), so "16% complete."
        // overwrites "8% complete.".
        screen.Feed("\x1b[?25l\x1b[5;14H16% complete.\x1b[?25h");

        // CurrentLine is the row being repainted; the added carriage return gives the parser the
        // line end it waits for.
        sfc.Feed(screen.CurrentLine + "\r");
        Assert.Equal(16, sfc.Latest!.Percent);

        // CSI 13X erases 13 characters without moving the cursor, exactly the length of "16%
        // complete.", before 100% is written there.
        screen.Feed("\x1b[5;14H\x1b[13X100% complete.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n");
        // The final verdict comes from the whole screen text, wrapped in line feeds so that its
        // first and last rows are complete lines.
        sfc.Feed("\n" + screen.Text + "\n");

        // Row 1 is blank because the window-title sequence prints nothing, and rows are joined
        // with line feeds.
        Assert.StartsWith("\nBeginning system scan.", screen.Text);
        Assert.Contains("\nVerification 100% complete.\n", screen.Text);
        Assert.Equal(100, sfc.Latest.Percent);
        // The CBS section shows a finished verify and no damaged member, so SfcFiles is an empty
        // list; when output can't be read it is null instead.
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0, sfc.Text, Cbs("Verifying 100 components", "Verify complete"));
        Assert.Equal((StepStatus.Succeeded, "No problems found"), (outcome.Status, outcome.Summary));
        Assert.Empty(outcome.SfcFiles!);
    }

    [Fact]
    public void Chkdsk_stages_merge_into_one_bar_that_never_goes_back()
    {
        var chkdsk = new ChkdskOutputParser();
        // Feeds one chunk and returns the single merged percentage.
        double After(string chunk) { chkdsk.Feed(chunk); return chkdsk.Latest!.Percent!.Value; }

        After("The type of the file system is NTFS.\r\nVolume label is OS.\r\n\r\nStage 1: Examining basic file system structure ...\r\n");
        // Stage 27% gives 4.05, which is 27% of 15, so stage 1 fills the first 15 points of the
        // bar.
        Assert.Equal(4.05, After("Progress: 138240 of 512000 done; Stage: 27%; Total: 12%; ETA:   0:00:40    \r"), 2);
        Assert.Equal(15, After("  512000 file records processed.\r\nFile verification completed.\r\n" +
            " Phase duration (File record verification): 3.52 seconds.\r\n\r\nStage 2: Examining file name linkage ...\r\n"), 2);
        // Stage 2 at 50% gives 55, which is 15 plus half of 80.
        Assert.Equal(55, After("Progress: 300000 of 600000 done; Stage: 50%; Total: 48%; ETA:   0:00:20 ..  \r"), 2);
        // Stage 3's completion and the journal line take the bar to 99.
        Assert.Equal(99, After("Stage 3: Examining security descriptors ...\r\nSecurity descriptor verification completed.\r\n" +
            "CHKDSK is verifying Usn Journal...\r\n"));
        // A later progress line at 48% still reads 99: the bar does not go back.
        Assert.Equal(99, After("Progress: 2000 of 4096 done; Stage: 48%; Total: 98%; ETA:   0:00:01 .   \r"));
        Assert.Equal(3, chkdsk.Stage);

        // The change journal's line before stage 1 doesn't hold the bar at the end.
        var journalFirst = new ChkdskOutputParser();
        // When the journal line comes before stage 1, stage 1's 27% still gives 4.05 and is not
        // held at 99.
        journalFirst.Feed("CHKDSK is verifying Usn Journal...\r\nStage 1: Examining basic file system structure ...\r\n" +
            "Progress: 138240 of 512000 done; Stage: 27%; Total: 12%; ETA:   0:00:40    \r");
        Assert.Equal(4.05, journalFirst.Latest!.Percent!.Value, 2);
    }

    [Fact]
    public void Chkdsk_stage_lines_in_another_language_are_read_by_their_shape()
    {
        var chkdsk = new ChkdskOutputParser();

        // French labels, with spaces before the colons and percent signs; only the numbers and the
        // order of the fields are the same as in English.
        chkdsk.Feed("Le type du système de fichiers est NTFS.\r\n\r\nÉtape 1 : examen de la structure de base du système de fichiers...\r\n" +
            "Progression : 256000 sur 512000 effectué(s) ; Étape : 50 % ; Total : 20 % ; Temps restant : 0:00:30 ..\r");

        Assert.Equal(1, chkdsk.Stage);
        // Stage 1 at 50% gives 7.5, half of the same 15 points as in English.
        Assert.Equal(7.5, chkdsk.Latest!.Percent!.Value, 2);
    }

    // ---- Outcomes: how the final text, the CBS log and the exit code become a StepOutcome ----

    [Fact]
    public void Sfc_that_repaired_the_damage_names_the_file_and_asks_for_a_restart()
    {
        // The CBS section names usbport.sys twice, once as a member it can't repair and once
        // repaired from the store, and the final text says the repair succeeded.
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Windows Resource Protection found corrupt files and successfully repaired them.",
            Cbs("Cannot repair member file [l:11]\"usbport.sys\" of Microsoft-Windows-USB-Port, version 10.0.22621.1, arch amd64, nonSxS, pkt {l:8 b:31bf3856ad364e35} in the store, hash mismatch",
                "Verify complete", "Repairing 1 components",
                "Repairing corrupted file \\??\\C:\\WINDOWS\\System32\\drivers\\usbport.sys from store", "Repair complete"));

        Assert.Equal((StepStatus.Succeeded, "Damaged system files were repaired"), (outcome.Status, outcome.Summary));
        // Both CBS lines are for the same file, so it is counted once.
        Assert.Equal("1 file was repaired.", outcome.Details[0]);
        Assert.True(outcome.NeedsRestart && outcome.RepairedSomething);
        Assert.Equal(["usbport.sys"], outcome.SfcFiles);
    }

    [Fact]
    public void Sfc_damage_it_could_not_repair_sends_the_person_to_dism()
    {
        // One file is beyond repair, because the store copy is also corrupt, while another was
        // repaired; the outcome carries both flags and lists both names.
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Windows Resource Protection found corrupt files but was unable to fix some of them.",
            Cbs("Could not reproject corrupted file [ml:520{260},l:36{18}]\"\\??\\C:\\Windows\\INF\"\\[l:24{12}]\"prncacla.inf\"; source file in store is also corrupted",
                "Repairing corrupted file \\??\\C:\\WINDOWS\\System32\\drivers\\usbport.sys from store", "Repair complete"));

        Assert.Equal((StepStatus.Attention, "Some damaged system files couldn't be repaired"), (outcome.Status, outcome.Summary));
        Assert.Equal(["1 file couldn't be repaired.", "Run DISM to repair the component store, then run SFC again."], outcome.Details);
        Assert.True(outcome.CouldNotRepair && outcome.RepairedSomething && outcome.NeedsRestart);
        Assert.Equal(["prncacla.inf", "usbport.sys"], outcome.SfcFiles);
    }

    [Fact]
    public void Sfc_reporting_only_a_file_windows_keeps_flagging_is_no_new_problem()
    {
        // The known recurring name differs from the CBS line only in case and still matches; the
        // outcome keeps the spelling found in CBS.
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Windows Resource Protection found corrupt files but was unable to fix some of them.",
            Cbs("Cannot repair member file [l:10]\"opencl.dll\" of Microsoft-Windows-RemoteFX-clientVM-RemoteFXOpenCL, version 10.0.19041.1, arch amd64, nonSxS, pkt {l:8 b:31bf3856ad364e35} in the store, hash mismatch",
                "Repair complete"),
            knownRecurring: ["OpenCL.dll"]);

        Assert.Equal((StepStatus.Succeeded, "No new problems found"), (outcome.Status, outcome.Summary));
        Assert.StartsWith("SFC still reports opencl.dll, which Windows keeps flagging", outcome.Details[0]);
        Assert.Equal(["opencl.dll"], outcome.RecurringFiles);
    }

    [Fact]
    public void Sfc_output_that_cannot_be_read_is_never_reported_healthy()
    {
        // Exit code 0 with a final line in another language and an empty CBS section is Attention,
        // not Succeeded.
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", cbsSection: "");

        Assert.Equal((StepStatus.Attention, "The result wasn't clear"), (outcome.Status, outcome.Summary));
        Assert.Null(outcome.SfcFiles);
    }

    [Fact]
    public void Dism_scan_takes_the_damage_count_from_the_cbs_log()
    {
        // In check-only mode, the count of problems found comes from the CBS summary's Total
        // Detected Corruption (2), not from DISM's text.
        var outcome = RepairOutcomes.Dism(RepairMode.CheckOnly, 0,
            "[==========================100.0%==========================] The component store is repairable.\r\nThe operation completed successfully.\r\n",
            DismSummary("Detect only", detected: 2, repaired: 0));

        Assert.Equal((StepStatus.Attention, "Problems found in the component store"), (outcome.Status, outcome.Summary));
        Assert.Equal("2 problems found.", outcome.Details[0]);
        Assert.Equal((2, 0), (outcome.DetectedCorruption!.Value, outcome.RepairedCorruption!.Value));
    }

    [Fact]
    public void Dism_restore_reads_its_log_counts_and_exit_codes()
    {
        // Exit code 3010 is taken as Windows asking for a restart, giving
        // RestartRequiredByWindows.
        var repaired = RepairOutcomes.Dism(RepairMode.Repair, 3010,
            "The restore operation completed successfully.\r\nThe operation completed successfully.\r\n",
            DismSummary("Detect and Repair", detected: 2, repaired: 2));
        // 0x800F081F exceeds int.MaxValue, so it arrives as a negative exit code; Details formats
        // it back as upper-case hex.
        var failed = RepairOutcomes.Dism(RepairMode.Repair, unchecked((int)0x800F081F),
            "Error: 0x800f081f\r\n\r\nThe source files could not be found.\r\n", DismSummary("Detect and Repair", 1, 0));

        Assert.Equal((StepStatus.Succeeded, "The component store was repaired"), (repaired.Status, repaired.Summary));
        Assert.True(repaired.NeedsRestart && repaired.RepairedSomething && repaired.RestartRequiredByWindows);
        Assert.Equal((2, 2), (repaired.DetectedCorruption!.Value, repaired.RepairedCorruption!.Value));
        Assert.Equal((StepStatus.Failed, "DISM couldn't get the files it needs"), (failed.Status, failed.Summary));
        Assert.Equal("Error code 0x800F081F.", failed.Details[1]);
        Assert.True(failed.CouldNotRepair);
    }

    [Fact]
    public void Chkdsk_problems_found_offer_a_fix_at_the_next_restart()
    {
        // Exit code 0 with the clean text succeeds; exit code 3 with the problem text sets
        // FileSystemNeedsFix so that a fix can be offered.
        var clean = RepairOutcomes.Chkdsk("C:", 0,
            "Windows has scanned the file system and found no problems.\r\nNo further action is required.\r\n");
        var problems = RepairOutcomes.Chkdsk("D:", 3,
            "Windows has scanned the file system and found problems.\r\nPlease run \"chkdsk /spotfix\" to fix the issues.\r\n");

        Assert.Equal((StepStatus.Succeeded, "No problems found"), (clean.Status, clean.Summary));
        Assert.Equal((StepStatus.Attention, "File system problems found"), (problems.Status, problems.Summary));
        Assert.True(problems.FileSystemNeedsFix);

        // Exit code 3 is also CHKDSK's answer when it can't open the drive: no fix to offer.
        var unopened = RepairOutcomes.Chkdsk("E:", 3, "Cannot open volume for direct access.\r\n");
        Assert.Equal((StepStatus.Failed, "CHKDSK couldn't check this drive", false), (unopened.Status, unopened.Summary, unopened.FileSystemNeedsFix));
    }

    /// <summary>A CBS.log section of <c>[SR]</c> lines as SFC writes them.</summary>
    private static string Cbs(params string[] entries) =>
        string.Concat(entries.Select((e, i) => $"2024-05-14 10:12:{i:00}, Info                  CSI    0000{i:x4} [SR] {e}\r\n"));

    /// <summary>The summary DISM leaves at the end of its CBS.log section.</summary>
    private static string DismSummary(string operation, int detected, int repaired) => string.Join("\r\n",
        "2024-05-14 10:30:00, Info                  CBS    Summary:",
        $"2024-05-14 10:30:00, Info                  CBS    Operation: {operation} ",
        $"2024-05-14 10:30:00, Info                  CBS    Total Detected Corruption:\t{detected}",
        $"2024-05-14 10:30:00, Info                  CBS    Total Repaired Corruption:\t{repaired}",
        "");
}

// ---- Windows repair: the page's jobs through AddWindowsRepair, and the adapters run for real ----

/// <summary>
/// The repair page as the program builds it, with only the Windows host replaced: the tools'
/// recorded output, the restore point, and what the registry would say.
/// </summary>
public sealed class WindowsRepairTests
{
    /// <summary>
    /// Every listed store file, and the activity log, lives in this one folder. Creating it first
    /// lets File.Delete run without error when files are absent, since a missing directory would
    /// throw.
    /// </summary>
    public WindowsRepairTests()
    {
        // Stores outlive a test; each test starts with none.
        Directory.CreateDirectory(JsonStore<LastRepairRun>.Folder);
        foreach (var file in new[] { "last-repair.json", "pending-repair.json", "dism-history.json", "repair-durations.json", "sfc-recurring-files.json", "activity.jsonl" })
            File.Delete(Path.Combine(JsonStore<LastRepairRun>.Folder, file));
    }

    /// <summary>
    /// Recorded outputs for Host to replay, each paired with the exit code given in Replay. The
    /// carriage-return progress lines and leading escapes are what the parsers tested above must
    /// handle.
    /// </summary>
    private const string ChkdskClean = "The type of the file system is NTFS.\r\n\r\nStage 1: Examining basic file system structure ...\r\n"
        + "Progress: 10 of 20 done; Stage: 50%; Total: 10%; ETA: 0:00:10 \rProgress: 20 of 20 done; Stage: 100%; Total: 20%; ETA: 0:00:05 \r\n"
        + "Stage 2: Examining file name linkage ...\r\nStage 3: Examining security descriptors ...\r\n\r\n"
        + "Windows has scanned the file system and found no problems.\r\nNo further action is required.\r\n";
    private const string ChkdskProblems = "Stage 1: Examining basic file system structure ...\r\nStage 2: Examining file name linkage ...\r\n"
        + "Windows has scanned the file system and found problems.\r\nPlease run \"chkdsk /spotfix\" to fix the issues.\r\n";
    private const string DismHealthy = "Deployment Image Servicing and Management tool\r\n\r\n[==========                 18.0%                          ] \r"
        + "[==========================100.0%==========================] \r\nThe restore operation completed successfully.\r\nThe operation completed successfully.\r\n";
    private const string DismRepairedNeedsRestart = "[==========================100.0%==========================] \r\n"
        + "The restore operation completed successfully.\r\nThe component store corruption was repaired.\r\n";
    private const string SfcRepaired = "\x1b[?25l\x1b[2J\x1b[H\r\nBeginning system scan.  This process will take some time.\r\n\r\nBeginning verification phase of system scan.\r\n"
        + "Verification 5% complete.\rVerification 100% complete.\r\n\r\nWindows Resource Protection found corrupt files and successfully repaired them.\r\n";
    private const string SfcClean = "Beginning system scan.\r\nVerification 100% complete.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n";

    [Fact]
    public async Task Check_and_repair_everything_runs_the_tools_in_order_and_keeps_the_run()
    {
        // sfc.exe /scannow is queued twice: the first run replays a repair and the second replays
        // a clean result for the confirming pass.
        var host = new Host()
            .Replay("chkdsk.exe C: /scan", 0, ChkdskClean)
            .Replay("chkdsk.exe D: /scan", 3, ChkdskProblems)
            .Replay("dism.exe /Online /Cleanup-Image /RestoreHealth /English", 0, DismHealthy)
            .Replay("sfc.exe /scannow", 0, SfcRepaired)
            .Replay("sfc.exe /scannow", 0, SfcClean);
        var vm = host.Build();
        // Selecting D: adds a CHKDSK step for it after C:.
        vm.OtherDrives.Add(new VolumeOption("D:", "Data (D:)") { IsSelected = true });

        await vm.StartFullCommand.ExecuteAsync("repair");

        // The whole run asks the gate once.
        Assert.Equal(["Windows repair: Check and repair"], host.Gate.Asked);
        // Exactly one restore point is created, listed as the run's first step.
        Assert.Equal(1, host.RestorePoints);
        Assert.Equal(["chkdsk.exe C: /scan", "chkdsk.exe D: /scan", "dism.exe /Online /Cleanup-Image /RestoreHealth /English", "sfc.exe /scannow", "sfc.exe /scannow"], host.Commands);
        Assert.Equal(
            ["Create a restore point: Succeeded", "Check drive C:: Succeeded", "Check drive D:: Attention", "Repair the component store: Succeeded", "Repair system files: Succeeded", "Confirm SFC's repairs held: Succeeded"],
            vm.Steps.Select(s => $"{s.Title}: {s.Status}"));
        Assert.All(vm.Steps, s => Assert.NotNull(s.Duration));
        Assert.True(vm.IsDone);
        // The Attention result from drive D: decides the headline, even though every other step
        // succeeded.
        Assert.Equal("Problems need your attention", vm.Headline);   // CHKDSK's finding counts
        // The file-system fix is offered for D:, and the restart is there because SFC repaired
        // files.
        Assert.Equal([NextAction.ScheduleFileSystemFix, NextAction.Restart], vm.Next.Select(n => n.Action));
        Assert.Equal("D:", vm.Next[0].Volume);

        // The saved run keeps the scope, the overall Attention result and that something was
        // repaired; no repair is left pending, because nothing paused.
        var saved = new LastRepairStore().Load()!;
        Assert.Equal(("Full check and repair", StepStatus.Attention, true), (saved.Scope, saved.Overall, saved.RepairedSomething));
        var logged = Assert.Single(new ActivityLog().Read(DateTimeOffset.MinValue));
        Assert.Equal(ActivityKind.WindowsRepair, logged.Kind);
        Assert.Null(new PendingRepairStore().Load());
    }

    [Fact]
    public void A_stalled_step_still_counts_in_the_whole_run_s_time_left()
    {
        // The history store is empty after the constructor's cleanup, so no past duration can
        // shape the estimate.
        var estimator = new RepairTimeEstimator(new RepairHistoryStore());
        var stalled = estimator.Remaining(new RepairStep(RepairStepKind.Dism, RepairMode.Repair), TimeSpan.FromMinutes(1), 20, TimeSpan.Zero);

        Assert.Equal("This stage can take several minutes", stalled.Describe());
        // The whole run's remaining time still includes the stalled step, combined with a CHKDSK
        // check of D: still to come.
        Assert.Equal("About 5–29 minutes left", estimator.Overall(stalled, [new RepairStep(RepairStepKind.Chkdsk, RepairMode.CheckOnly, "D:")]).Describe());
    }

    [Fact]
    public async Task An_unlicensed_gate_runs_no_repair_from_any_button_but_checks_run()
    {
        // Only the C: check is replayed; any repair that ran despite the gate would record a
        // command.
        var host = new Host(licensed: false).Replay("chkdsk.exe C: /scan", 0, ChkdskClean);
        var vm = host.Build();

        // Five ways to start a repair; each one asks the gate and, refused, runs nothing and
        // creates no restore point.
        await vm.StartFullCommand.ExecuteAsync("repair");
        await vm.StartToolCommand.ExecuteAsync("Sfc:repair");
        await vm.DoNextCommand.ExecuteAsync(new NextStep("", NextAction.RepairOnly, Tool: RepairTool.Dism));
        await vm.DoNextCommand.ExecuteAsync(new NextStep("", NextAction.RunDismThenSfc));
        await vm.DoNextCommand.ExecuteAsync(new NextStep("", NextAction.ScheduleFileSystemFix, "C:"));
        Assert.Equal(5, host.Gate.Asked.Count);
        Assert.Empty(host.Commands);
        Assert.Equal(0, host.RestorePoints);

        // A check-only tool run doesn't ask the gate: the count stays at 5.
        await vm.StartToolCommand.ExecuteAsync("Chkdsk:check");
        Assert.Equal(["chkdsk.exe C: /scan"], host.Commands);
        Assert.Equal(5, host.Gate.Asked.Count);
        Assert.Equal("No problems found", vm.Headline);
    }

    [Fact]
    public async Task A_single_tool_repair_asks_the_gate_and_is_kept_as_that_tool()
    {
        var host = new Host().Replay("dism.exe /Online /Cleanup-Image /RestoreHealth /English", 0, DismHealthy);
        var vm = host.Build();

        // The argument is tool:mode; a repair of one tool is saved with the scope "DISM repair".
        await vm.StartToolCommand.ExecuteAsync("Dism:repair");

        Assert.Single(host.Gate.Asked);
        Assert.Equal("DISM repair", vm.LastRun!.Scope);
        Assert.Equal(ActivityKind.WindowsRepair, new ActivityLog().Read(DateTimeOffset.MinValue).Single().Kind);
    }

    [Fact]
    public async Task A_preflight_warning_waits_for_the_person()
    {
        // A pending Windows Update in the environment raises a "pending-restart" preflight issue.
        var host = new Host { Environment = new RepairEnvironment(["Windows Update"], null, null, null, null) }
            .Replay("dism.exe /Online /Cleanup-Image /ScanHealth /English", 0, "No component store corruption detected.\r\nThe operation completed successfully.\r\n");
        var vm = host.Build();

        // The scan waits on the issue without running a command.
        await vm.StartToolCommand.ExecuteAsync("Dism:check");
        Assert.True(vm.IsIssues);
        Assert.Equal("pending-restart", Assert.Single(vm.Issues).Id);
        Assert.Empty(host.Commands);

        // Continuing anyway runs the one queued DISM scan.
        await vm.ContinueAnywayCommand.ExecuteAsync(null);
        Assert.Single(host.Commands);
        Assert.Equal("No problems found", vm.Headline);
    }

    [Fact]
    public async Task A_repair_paused_for_a_restart_is_kept_and_the_reopen_box_and_forget_take_effect()
    {
        // DISM's exit code 3010 pauses the run for a restart.
        var host = new Host().Replay("dism.exe /Online /Cleanup-Image /RestoreHealth /English", 3010, DismRepairedNeedsRestart);
        var vm = host.Build();

        // DISM runs and SFC is saved as the remaining step, awaiting the restart.
        await vm.DoNextCommand.ExecuteAsync(new NextStep("", NextAction.RunDismThenSfc));

        Assert.Equal("Restart to finish the repair", vm.Headline);
        Assert.Equal(StepStatus.WaitingForRestart, vm.Steps[^1].Status);
        Assert.Equal([new RepairStep(RepairStepKind.Sfc, RepairMode.Repair)], new PendingRepairStore().Load()!.Remaining);
        Assert.True(vm.HasPending && vm.HasPendingRestart);

        // Clearing then setting the reopen box cancels and re-schedules the sign-in task. With the
        // Schedule made at the pause and the Cancel made by forget, this gives Schedule, Cancel,
        // Schedule, Cancel.
        vm.ReopenAfterRestart = false;
        vm.ReopenAfterRestart = true;
        await vm.ForgetPendingCommand.ExecuteAsync(null);

        Assert.Equal(["Schedule", "Cancel", "Schedule", "Cancel"], host.SignIn);
        Assert.Null(new PendingRepairStore().Load());
        Assert.False(vm.HasPending);
    }

    [Fact]
    public async Task Resume_runs_the_paused_steps_only_after_a_restart()
    {
        // The pause was 2 hours ago and the last boot 3 hours ago, so the PC has not restarted
        // since the pause.
        var pausedAt = DateTimeOffset.UtcNow.AddHours(-2);
        new PendingRepairStore().Save(new PendingRepair(pausedAt, [new RepairStep(RepairStepKind.Sfc, RepairMode.Repair)]));
        var host = new Host { LastBoot = pausedAt.AddHours(-1) }.Replay("sfc.exe /scannow", 0, SfcClean);
        var vm = host.Build();

        await vm.ResumeCommand.ExecuteAsync(null);
        Assert.Contains("hasn't restarted", vm.PendingMessage);
        Assert.Empty(host.Commands);

        // A boot after the pause allows the resume; a freshly built view model is used for the
        // second attempt.
        host.LastBoot = pausedAt.AddHours(1);
        vm = host.Build();
        await vm.ResumeCommand.ExecuteAsync(null);

        Assert.Equal(["sfc.exe /scannow"], host.Commands);
        Assert.Null(new PendingRepairStore().Load());
        // Resuming cancels the sign-in task, the only call made since the Host was created.
        Assert.Equal(["Cancel"], host.SignIn);
        Assert.Equal("No problems found", vm.Headline);
    }

    [Fact]
    public async Task The_file_system_fix_is_booked_with_chkdsk_and_confirmed_from_the_boot_list()
    {
        // The D: entry in the boot list is what confirms the booking.
        var host = new Host { BootList = ["autocheck autochk /k:C *", @"autocheck autochk /p \??\D:"] };
        var vm = host.Build();

        await vm.DoNextCommand.ExecuteAsync(new NextStep("", NextAction.ScheduleFileSystemFix, "D:"));

        // CHKDSK /spotfix on a drive in use asks before booking, and the runner answers Y on
        // standard input.
        Assert.Equal(["chkdsk.exe D: /spotfix"], host.Commands);
        Assert.Equal("Y\r\n", host.Input);
        Assert.Contains("will run the next time you restart", vm.Message);
        Assert.Equal(ActivityKind.ChkdskScheduled, new ActivityLog().Read(DateTimeOffset.MinValue).Single().Kind);
    }

    [Fact]
    public async Task Check_my_pc_runs_the_deep_check_on_the_shared_runner_and_lists_each_tool()
    {
        var host = new Host().Replay("chkdsk.exe C: /scan", 0, ChkdskClean).Replay("sfc.exe /verifyonly", 0, SfcClean)
            .Replay("dism.exe /Online /Cleanup-Image /ScanHealth /English", 0, "No component store corruption detected.\r\n");
        var services = host.Services();
        // WindowsArea is built by hand from the same container, so the deep check runs on the
        // shared RepairRunner and saves its run to the same store.
        var area = new WindowsArea(services.GetRequiredService<RepairRunner>(), services.GetRequiredService<ILastRepairStore>(),
            services.GetRequiredService<IPendingRepairStore>(), services.GetRequiredService<IRestartSignal>());

        // Deep runs the three check-only tools: the C: scan, the DISM scan and sfc /verifyonly.
        var result = await area.CheckAsync(new HealthContext(Deep: true), null, CancellationToken.None);

        Assert.Equal(["Check drive C:", "Check the component store", "Check system files"], result.Items.Select(i => i.Name));
        Assert.Equal("Full check", new LastRepairStore().Load()!.Scope);
    }

    [Fact]
    public void The_restore_point_is_left_out_of_the_verdict_and_chkdsk_is_not()
    {
        // Builds a StepResult of a given kind and status; CHKDSK steps get the volume C:.
        StepResult Result(RepairStepKind kind, StepStatus status, bool fsFix = false) =>
            new(new RepairStep(kind, RepairMode.Repair, kind == RepairStepKind.Chkdsk ? "C:" : null), new StepOutcome(status, "", [], FileSystemNeedsFix: fsFix), TimeSpan.Zero);

        // A restore point with Attention or Failed does not change the verdict.
        Assert.Equal("No problems found", NextSteps.Summarize([Result(RepairStepKind.RestorePoint, StepStatus.Attention), Result(RepairStepKind.Dism, StepStatus.Succeeded)]).Headline);
        Assert.Equal("No problems found", NextSteps.Summarize([Result(RepairStepKind.RestorePoint, StepStatus.Failed), Result(RepairStepKind.Sfc, StepStatus.Succeeded)]).Headline);
        // A failed CHKDSK does change it, even with DISM skipped.
        Assert.Equal("Something went wrong", NextSteps.Summarize([Result(RepairStepKind.Chkdsk, StepStatus.Failed), Result(RepairStepKind.Dism, StepStatus.Skipped)]).Headline);
        Assert.Equal("CHKDSK check", LastRepairRun.From([new(new RepairStep(RepairStepKind.Chkdsk, RepairMode.CheckOnly, "C:"), new StepOutcome(StepStatus.Succeeded, "", []), TimeSpan.Zero)], StepStatus.Succeeded, DateTimeOffset.UtcNow).Scope);
    }

    // ---- The adapters built on plain .NET, for real ----

    [Fact]
    public async Task The_process_runner_hands_on_raw_chunks_with_their_carriage_returns_and_feeds_standard_input()
    {
        var chunks = new List<string>();
        // Needs a Unix shell. printf writes two progress lines with carriage returns, read takes
        // the "Y\r\n" sent on standard input, and the script exits with 3.
        var exit = await new ProcessRunner().RunAsync(
            new ToolCommand("/bin/sh", "-c \"printf 'Verification 8%% complete.\\rVerification 16%% complete.\\r\\n'; read answer; echo \\\"got $answer\\\"; exit 3\"", OutputCapture.PipeOem, "Y\r\n"),
            chunks.Add, CancellationToken.None);

        Assert.Equal(3, exit);
        // read drops only the line feed, so $answer is "Y\r" and echo gives "got Y\r\n"; the
        // carriage returns reach the chunks unchanged.
        Assert.Equal("Verification 8% complete.\rVerification 16% complete.\r\ngot Y\r\n", string.Concat(chunks));
    }

    [Fact]
    public async Task Cancelling_the_process_runner_kills_the_whole_tree()
    {
        // Cancels after 300 ms while the shell's child sleeps for 30 s.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = System.Diagnostics.Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ProcessRunner().RunAsync(
            new ToolCommand("/bin/sh", "-c \"sleep 30; echo done\"", OutputCapture.PipeOem), _ => { }, cancel.Token));

        // The child sleep holds the output pipe: only killing it too ends the read before 30 s.
        Assert.True(started.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void The_log_watcher_reads_what_was_added_and_a_rotated_log_from_its_start()
    {
        // For a file that doesn't exist yet, Mark gives 0 and ReadSince gives an empty string.
        var watcher = new LogWatcher();
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "CBS.log");
        Assert.Equal(0, watcher.Mark(log));
        Assert.Equal("", watcher.ReadSince(log, 0));

        File.WriteAllText(log, "old line that is long enough\r\n");
        // The mark is taken after the first write, so only the appended line is read back.
        var mark = watcher.Mark(log);
        File.AppendAllText(log, "Info CSI Payload Corrupt\r\n");
        Assert.Equal("Info CSI Payload Corrupt\r\n", watcher.ReadSince(log, mark));

        mark = watcher.Mark(log);
        // The rewritten log is shorter than the mark, and ReadSince returns it from its start.
        File.WriteAllText(log, "new log\r\n");
        Assert.Equal("new log\r\n", watcher.ReadSince(log, mark));
    }

    [Fact]
    public void The_stores_keep_their_values_between_instances()
    {
        // The round trip must keep each step's volume and its IsSecondPass flag, since Remaining
        // is compared by value.
        var pending = new PendingRepair(DateTimeOffset.UtcNow, [new RepairStep(RepairStepKind.Chkdsk, RepairMode.Repair, "D:"), new RepairStep(RepairStepKind.Sfc, RepairMode.Repair) { IsSecondPass = true }]);
        new PendingRepairStore().Save(pending);
        Assert.Equal(pending.Remaining, new PendingRepairStore().Load()!.Remaining);

        // A run whose only findings were recurring files reads as no new problems.
        new LastRepairStore().Save(new LastRepairRun(DateTimeOffset.UtcNow, false, RepairTool.Sfc, RepairMode.Repair, StepStatus.Succeeded, false) { OnlyRecurringFiles = true });
        Assert.Equal("No new problems found", new LastRepairStore().Load()!.Verdict);

        // MaxEntries + 2 counts are recorded with Detected 0, 1, 2 and so on; the first one kept
        // has Detected 2, so the two oldest were dropped.
        for (var i = 0; i < RepairTrend.MaxEntries + 2; i++)
            new DismHistoryStore().Record(new DismCount(DateTimeOffset.UtcNow, RepairMode.Repair, i));
        Assert.Equal(2, new DismHistoryStore().Load()[0].Detected);

        // Durations are kept per kind and mode: the SFC repair has one, the SFC check has none.
        new RepairHistoryStore().Record(RepairStepKind.Sfc, RepairMode.Repair, TimeSpan.FromMinutes(7));
        Assert.Equal(TimeSpan.FromMinutes(7), new RepairHistoryStore().LastDuration(RepairStepKind.Sfc, RepairMode.Repair));
        Assert.Null(new RepairHistoryStore().LastDuration(RepairStepKind.Sfc, RepairMode.CheckOnly));

        new RecurringSfcFileStore().Save(["opencl.dll"]);
        Assert.Equal(["opencl.dll"], new RecurringSfcFileStore().Load());
    }

    [Fact]
    public void The_activity_log_keeps_every_entry_written_at_once_and_reads_from_a_time()
    {
        var log = new ActivityLog();
        // Twenty instances write at the same time, and then a torn line is added by hand.
        Parallel.For(0, 20, i => new ActivityLog().Record(ActivityKind.JunkCleanup, "run " + i));
        File.AppendAllText(ActivityLog.FilePath, "{torn\n");

        // All 20 entries are read back and the torn line is skipped.
        Assert.Equal(20, log.Read(DateTimeOffset.MinValue).Count);
        // Reading from one minute ahead returns nothing, because every entry is older.
        Assert.Empty(log.Read(DateTimeOffset.Now.AddMinutes(1)));
    }

    /// <summary>The Windows host around the repair: everything else is the program's own.</summary>
    private sealed class Host : IProcessRunner, IRestorePoint, IRestartSignal, IBootCheckState, IRepairEnvironment,
        IWindowsBuildSource, IResumeAtSignIn, IRestartService, IBootClock
    {
        /// <summary>
        /// One queue per command line, consumed in order, so a command replayed twice gives its
        /// outputs in turn.
        /// </summary>
        private readonly Dictionary<string, Queue<(int Exit, string Output)>> _replays = [];

        public Host(bool licensed = true) => Gate = new LicenseGateDouble(licensed);

        public LicenseGateDouble Gate { get; }
        public List<string> Commands { get; } = [];
        public string? Input { get; private set; }
        public int RestorePoints { get; private set; }
        public List<string> SignIn { get; } = [];
        /// <summary>
        /// By default there are no pending updates and System Restore is on, so no preflight issue
        /// holds a run.
        /// </summary>
        public RepairEnvironment Environment { get; init; } = new([], 50_000_000_000, false, true, null, SystemRestoreOn: true);
        public IReadOnlyList<string>? BootList { get; init; } = [];
        /// <summary>
        /// A boot one day ago; the resume test moves it around the pause time.
        /// </summary>
        public DateTimeOffset LastBoot { get; set; } = DateTimeOffset.UtcNow.AddDays(-1);

        public Host Replay(string command, int exit, string output)
        {
            if (!_replays.TryGetValue(command, out var queue)) _replays[command] = queue = new();
            queue.Enqueue((exit, output));
            return this;
        }

        public WindowsRepairViewModel Build() => Services().GetRequiredService<WindowsRepairViewModel>();

        /// <summary>
        /// Host is registered for each Windows-facing interface after AddWindowsRepair, so these
        /// registrations are the ones resolved.
        /// </summary>
        public ServiceProvider Services() =>
            new ServiceCollection().AddLogging().AddWindowsRepair()
                .AddSingleton<IProcessRunner>(this).AddSingleton<IRestorePoint>(this).AddSingleton<IRestartSignal>(this)
                .AddSingleton<IBootCheckState>(this).AddSingleton<IRepairEnvironment>(this).AddSingleton<IWindowsBuildSource>(this)
                .AddSingleton<IResumeAtSignIn>(this).AddSingleton<IRestartService>(this).AddSingleton<IBootClock>(this)
                .AddSingleton<ILicenseGate>(Gate)
                .BuildServiceProvider();

        /// <summary>Plays the recorded output back in pipe-sized pieces, cut mid-line as a pipe cuts it.</summary>
        public Task<int> RunAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken)
        {
            // The key is the command line exactly as Replay records it, such as "sfc.exe
            // /scannow".
            var key = command.FileName + " " + command.Arguments;
            Commands.Add(key);
            Input = command.StandardInput;
            // A command with nothing queued exits 0 with no output, as in the file-system booking
            // test.
            var (exit, output) = _replays.TryGetValue(key, out var queue) ? queue.Dequeue() : (0, "");
            // Output is cut into 37-character pieces: a 100-character output arrives as 37, 37 and
            // 26, so lines and escapes are split between chunks.
            for (var i = 0; i < output.Length; i += 37)
                onOutput(output.Substring(i, Math.Min(37, output.Length - i)));
            return Task.FromResult(exit);
        }

        public Task<(RestorePointResult Result, string? Message)> CreateAsync(string description, CancellationToken cancellationToken)
        {
            RestorePoints++;
            return Task.FromResult<(RestorePointResult, string?)>((RestorePointResult.Created, null));
        }

        public bool IsRestartPending() => false;
        public IReadOnlyList<string>? BootExecute() => BootList;
        public bool? IsDirty(string volume) => false;
        public RepairEnvironment Check() => Environment;
        public WindowsBuild Current() => new(26100, 4000);
        /// <summary>
        /// The order of the Schedule and Cancel calls is what the pause and resume tests assert.
        /// </summary>
        public void Schedule() { lock (SignIn) SignIn.Add("Schedule"); }
        public void Cancel() { lock (SignIn) SignIn.Add("Cancel"); }
        /// <summary>
        /// Answers false, so no restart is ever done.
        /// </summary>
        public Task<bool> ConfirmAndRestartAsync(string reason) => Task.FromResult(false);
    }
}
