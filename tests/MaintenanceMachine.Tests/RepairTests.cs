using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Tests;

public class RepairTests
{
    // ---- Progress: the shared Feed, DISM's bar, SFC through the pseudo console, CHKDSK's stages ----

    [Fact]
    public void Dism_bar_is_read_across_carriage_returns_and_an_escape_split_between_chunks()
    {
        var dism = new DismOutputParser(RepairMode.Repair);

        Assert.True(dism.Feed("\r\nDeployment Image Servicing and Management tool\r\nVersion: 10.0.22621.2792\r\n\r\n" +
            "Image Version: 10.0.22631.3007\r\n\r\n[                           0.1%                           ]\r" +
            "[===                        5.9%                           ]\r\x1b[?2"));
        Assert.Equal(5.9, dism.Latest!.Percent);

        Assert.True(dism.Feed("5l[==========                 17.4%                          ]\x1b[?25h\r"));
        Assert.False(dism.Feed("[==========================100.0%====="));   // no line end yet: held back
        Assert.Equal(17.4, dism.Latest.Percent);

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
        var sfc = new SfcOutputParser();
        screen.Feed("\x1b[?25l\x1b[2J\x1b[m\x1b[H\x1b]0;C:\\WINDOWS\\system32\\sfc.exe\a\x1b[?25h");
        screen.Feed("\r\nBeginning system scan.  This process will take some time.\r\n\r\n" +
            "Beginning verification phase of system scan.\r\nVerification 8% complete.");
        screen.Feed("\x1b[?25l\x1b[5;14H16% complete.\x1b[?25h");

        sfc.Feed(screen.CurrentLine + "\r");
        Assert.Equal(16, sfc.Latest!.Percent);

        screen.Feed("\x1b[5;14H\x1b[13X100% complete.\r\n\r\nWindows Resource Protection did not find any integrity violations.\r\n");
        sfc.Feed("\n" + screen.Text + "\n");

        Assert.StartsWith("\nBeginning system scan.", screen.Text);
        Assert.Contains("\nVerification 100% complete.\n", screen.Text);
        Assert.Equal(100, sfc.Latest.Percent);
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0, sfc.Text, Cbs("Verifying 100 components", "Verify complete"));
        Assert.Equal((StepStatus.Succeeded, "No problems found"), (outcome.Status, outcome.Summary));
        Assert.Empty(outcome.SfcFiles!);
    }

    [Fact]
    public void Chkdsk_stages_merge_into_one_bar_that_never_goes_back()
    {
        var chkdsk = new ChkdskOutputParser();
        double After(string chunk) { chkdsk.Feed(chunk); return chkdsk.Latest!.Percent!.Value; }

        After("The type of the file system is NTFS.\r\nVolume label is OS.\r\n\r\nStage 1: Examining basic file system structure ...\r\n");
        Assert.Equal(4.05, After("Progress: 138240 of 512000 done; Stage: 27%; Total: 12%; ETA:   0:00:40    \r"), 2);
        Assert.Equal(15, After("  512000 file records processed.\r\nFile verification completed.\r\n" +
            " Phase duration (File record verification): 3.52 seconds.\r\n\r\nStage 2: Examining file name linkage ...\r\n"), 2);
        Assert.Equal(55, After("Progress: 300000 of 600000 done; Stage: 50%; Total: 48%; ETA:   0:00:20 ..  \r"), 2);
        Assert.Equal(99, After("Stage 3: Examining security descriptors ...\r\nSecurity descriptor verification completed.\r\n" +
            "CHKDSK is verifying Usn Journal...\r\n"));
        Assert.Equal(99, After("Progress: 2000 of 4096 done; Stage: 48%; Total: 98%; ETA:   0:00:01 .   \r"));
        Assert.Equal(3, chkdsk.Stage);
    }

    [Fact]
    public void Chkdsk_stage_lines_in_another_language_are_read_by_their_shape()
    {
        var chkdsk = new ChkdskOutputParser();

        chkdsk.Feed("Le type du système de fichiers est NTFS.\r\n\r\nÉtape 1 : examen de la structure de base du système de fichiers...\r\n" +
            "Progression : 256000 sur 512000 effectué(s) ; Étape : 50 % ; Total : 20 % ; Temps restant : 0:00:30 ..\r");

        Assert.Equal(1, chkdsk.Stage);
        Assert.Equal(7.5, chkdsk.Latest!.Percent!.Value, 2);
    }

    // ---- Outcomes: how the final text, the CBS log and the exit code become a StepOutcome ----

    [Fact]
    public void Sfc_that_repaired_the_damage_names_the_file_and_asks_for_a_restart()
    {
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Windows Resource Protection found corrupt files and successfully repaired them.",
            Cbs("Cannot repair member file [l:11]\"usbport.sys\" of Microsoft-Windows-USB-Port, version 10.0.22621.1, arch amd64, nonSxS, pkt {l:8 b:31bf3856ad364e35} in the store, hash mismatch",
                "Verify complete", "Repairing 1 components",
                "Repairing corrupted file \\??\\C:\\WINDOWS\\System32\\drivers\\usbport.sys from store", "Repair complete"));

        Assert.Equal((StepStatus.Succeeded, "Damaged system files were repaired"), (outcome.Status, outcome.Summary));
        Assert.Equal("1 file was repaired.", outcome.Details[0]);
        Assert.True(outcome.NeedsRestart && outcome.RepairedSomething);
        Assert.Equal(["usbport.sys"], outcome.SfcFiles);
    }

    [Fact]
    public void Sfc_damage_it_could_not_repair_sends_the_person_to_dism()
    {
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
        var outcome = RepairOutcomes.Sfc(RepairMode.Repair, 0,
            "Der Windows-Ressourcenschutz hat keine Integritätsverletzungen gefunden.", cbsSection: "");

        Assert.Equal((StepStatus.Attention, "The result wasn't clear"), (outcome.Status, outcome.Summary));
        Assert.Null(outcome.SfcFiles);
    }

    [Fact]
    public void Dism_scan_takes_the_damage_count_from_the_cbs_log()
    {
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
        var repaired = RepairOutcomes.Dism(RepairMode.Repair, 3010,
            "The restore operation completed successfully.\r\nThe operation completed successfully.\r\n",
            DismSummary("Detect and Repair", detected: 2, repaired: 2));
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
        var clean = RepairOutcomes.Chkdsk("C:", 0,
            "Windows has scanned the file system and found no problems.\r\nNo further action is required.\r\n");
        var problems = RepairOutcomes.Chkdsk("D:", 3,
            "Windows has scanned the file system and found problems.\r\nPlease run \"chkdsk /spotfix\" to fix the issues.\r\n");

        Assert.Equal((StepStatus.Succeeded, "No problems found"), (clean.Status, clean.Summary));
        Assert.Equal((StepStatus.Attention, "File system problems found"), (problems.Status, problems.Summary));
        Assert.True(problems.FileSystemNeedsFix);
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
