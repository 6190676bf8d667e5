using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MaintenanceMachine.Core.Formatting;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Turns each tool's exit code, console output and log into a <see cref="StepOutcome"/>
/// the user can act on. Called once a tool has finished.
///
/// Keeping this apart from the launching is what makes it testable: it's plain functions
/// over captured text, so the table of exit codes can be checked without Windows or Admin.
/// </summary>
public static partial class RepairOutcomes
{
    // SFC's own console output is the verdict here, not its exit code.

    /// <param name="knownRecurring">Files Windows is already known to keep reporting.</param>
    /// <param name="repairedThisRun">
    /// Files repaired earlier in the same run. One of them being reported again means Windows
    /// keeps flagging it, not that the repair failed.
    /// </param>
    public static StepOutcome Sfc(RepairMode mode, int exitCode, string consoleText, string cbsSection,
        IReadOnlyCollection<string>? knownRecurring = null, IReadOnlyCollection<string>? repairedThisRun = null)
    {
        var output = consoleText;
        // The log is parsed in full here. It is parsed again below without the recurring files.
        var log = SfcLog.Parse(cbsSection);

        // These three fail before SFC scans anything, so there is no log section to weigh.
        // "Repair pending" means a reboot first; the other two are the tool being unable to
        // start, which is not a system-file verdict either way.
        if (Has(output, "repair pending which requires reboot") || Has(output, "system repair pending"))
        {
            // This is Failed, not Attention. NeedsRestart makes NextSteps offer a restart button.
            return new StepOutcome(StepStatus.Failed, "Windows needs to restart first",
                new[] { "A previous repair or update is waiting for a restart. Restart the PC, then run this again." },
                NeedsRestart: true);
        }
        if (Has(output, "could not start the repair service"))
        {
            return new StepOutcome(StepStatus.Failed, "The Windows repair service didn't start",
                new[] { "SFC needs the Windows Modules Installer service. Restart the PC and try again." });
        }
        // These start-up failures are tested before the verdict phrases, so their text decides the
        // result first.
        if (Has(output, "could not perform the requested operation"))
        {
            return new StepOutcome(StepStatus.Failed, "SFC couldn't run",
                new[] { "Windows Resource Protection couldn't complete the check. This often happens when the file system has errors: run CHKDSK, restart, then try again." });
        }

        var verdict = SfcVerdict(output);
        var comparer = StringComparer.OrdinalIgnoreCase;

        // Files SFC reports again although this run already repaired them, plus those
        // Windows is already known to keep reporting.
        var cameBack = log.Files.Where(f => repairedThisRun?.Contains(f, comparer) == true).ToList();
        // Files count as recurring only when the console verdict isn't Clean. They keep the log's
        // order, and they can be repaired or unrepaired files.
        var displayed = verdict == SfcConsole.Clean ? new List<string>()
            : log.Files.Where(f => cameBack.Contains(f, comparer) || knownRecurring?.Contains(f, comparer) == true).ToList();

        // The same log without the recurring files: what is left is damage of its own.
        var parsed = displayed.Count == 0 ? log : SfcLog.Parse(cbsSection, displayed);
        // The list is passed on only when every damage line named a file. One unnamed line makes
        // the list incomplete, and then RecurringSfcFiles merges it instead of replacing the known
        // list.
        var sfcFiles = log.Unnamed == 0 && log.Files.Count > 0 ? log.Files : null;
        var technical = Technical(log.Files, displayed);

        // When all the damage left is recurring, the run succeeds whatever the mode or exit code.
        // For example, a log naming only a.dll and b.dll, both known, gives "No new problems
        // found".
        if (displayed.Count > 0 && parsed.Damaged == 0)
        {
            return new StepOutcome(StepStatus.Succeeded,
                cameBack.Count > 0 ? "Windows keeps reporting the same files" : "No new problems found",
                new[]
                {
                    cameBack.Count > 0
                        ? $"Windows keeps reporting {Count(displayed.Count, "file")} as changed even right after repairing them. This is usually a Windows issue, not damage on your PC, so repairing again won't help. Your PC is fine to use."
                        : RecurringNote(displayed),
                })
            {
                // Here the full list is passed (or null), never the empty one.
                SfcFiles = sfcFiles,
                RecurringFiles = displayed,
                Technical = technical,
            };
        }

        // Resolved is false only for an Unclear result.
        var (outcome, resolved) = SfcResult(mode, exitCode, verdict, parsed);
        if (displayed.Count > 0)
        {
            // The recurring note goes after SfcResult's own details, using the "also" wording.
            outcome = outcome with
            {
                Details = outcome.Details.Append(RecurringNote(displayed, alongsideOtherDamage: true)).ToArray(),
            };
        }

        // File names are only passed on for a settled result, and a clean scan that repaired
        // nothing passes an empty list.
        return outcome with
        {
            SfcFiles = resolved
                ? (outcome.Status != StepStatus.Succeeded || outcome.RepairedSomething ? sfcFiles : Array.Empty<string>())
                : null,
            RecurringFiles = displayed,
            Technical = technical,
        };
    }

    /// <summary>
    /// The note for files Windows keeps reporting even after they were repaired.
    /// </summary>
    public static string RecurringNote(IReadOnlyList<string> files, bool alongsideOtherDamage = false)
        => $"SFC {(alongsideOtherDamage ? "also" : "still")} reports {Names(files)}" +
           ", which Windows keeps flagging even after repair. This is usually a Windows issue, not damage on your PC.";

    /// <summary>
    /// What SFC says is still wrong, as of the scan just run.
    ///
    /// <para>The console verdict is the tool's own account of the scan, so it leads. The log
    /// stands in whenever there is no usable verdict.</para>
    ///
    /// <para>Resolved is false when the result couldn't be confirmed either way.</para>
    /// </summary>
    private static (StepOutcome Outcome, bool Resolved) SfcResult(RepairMode mode, int exitCode, SfcConsole? verdict, SfcLog log)
    {
        // In a check, nothing is repaired, so only damaged versus clean is decided.
        if (mode == RepairMode.CheckOnly)
        {
            // The console verdict leads. The log only decides when there is no verdict.
            var damaged = verdict == SfcConsole.Found || (verdict is null && log.Damaged > 0);
            if (damaged)
            {
                // When log.Damaged is 0 (for example, verdict Found but no readable log), the
                // count line is dropped and only the advice stays.
                return (new StepOutcome(StepStatus.Attention, "Damaged system files were found",
                    [
                        .. (Count(log.Damaged, "damaged file") is { } n ? new[] { $"{n} found." } : Array.Empty<string>()),
                        "Nothing was changed, because this was a check only. Run Check and repair to fix them.",
                    ]), true);
            }
            // With no verdict, a clean result needs exit code 0 and a log that says the scan
            // completed. Damaged is already known to be 0 here, or the branch above would have
            // returned.
            if (verdict == SfcConsole.Clean || (verdict is null && exitCode == 0 && log.VerifyCompleted))
            {
                return (new StepOutcome(StepStatus.Succeeded, "No problems found",
                    new[] { "All protected Windows system files are intact." }), true);
            }

            return (Unclear("SFC", exitCode), false);
        }

        // An unrepaired result outranks a repaired one, so a partly repaired run lands here first.
        var stuck = verdict == SfcConsole.SomeUnrepaired || (verdict is null && log.CannotRepair > 0);
        // The pattern binds before &&: files count as repaired on a Repaired verdict, or when
        // there is no verdict or a SomeUnrepaired verdict and the log recorded repairs.
        var repaired = verdict == SfcConsole.Repaired || (verdict is null or SfcConsole.SomeUnrepaired && log.Repaired > 0);

        if (stuck)
        {
            return (new StepOutcome(StepStatus.Attention, "Some damaged system files couldn't be repaired",
                new[]
                {
                    Count(log.CannotRepair, "file") is { } n ? $"{n} couldn't be repaired." : "SFC found damaged files it couldn't repair.",
                    "Run DISM to repair the component store, then run SFC again.",
                }, repaired, repaired, false, true), true);
        }
        if (repaired)
        {
            // For example, a Repaired verdict with 3 damaged files and none marked repaired in the
            // log gives "3 files were repaired". A count of 0 falls back to the generic sentence.
            var fixedCount = log.Repaired > 0 ? log.Repaired : verdict == SfcConsole.Repaired ? log.Damaged : 0;
            return (new StepOutcome(StepStatus.Succeeded, "Damaged system files were repaired",
                new[]
                {
                    Count(fixedCount, "file") is { } n ? $"{n} {(fixedCount == 1 ? "was" : "were")} repaired." : "SFC found and repaired damaged files.",
                    "Restart your PC to finish the repair.",
                }, NeedsRestart: true, RepairedSomething: true), true);
        }
        // Damaged == 0 is needed because a file seen only on Pnp "Corrupt file" lines counts as
        // damaged but neither repaired nor unrepaired.
        if (verdict == SfcConsole.Clean || (verdict is null && exitCode == 0 && log.VerifyCompleted && log.Damaged == 0))
        {
            return (new StepOutcome(StepStatus.Succeeded, "No problems found",
                new[] { "All protected Windows system files are intact." }), true);
        }

        return (Unclear("SFC", exitCode), false);
    }

    /// <summary>
    /// The files SFC reported, and which of them were reported again after repair, for the log.
    /// </summary>
    private static List<string>? Technical(IReadOnlyList<string> files, IReadOnlyList<string> recurring)
    {
        // Null when the log named no files, so there is nothing to add to the log.
        if (files.Count == 0)
        {
            return null;
        }

        var detail = new List<string> { "Files SFC reported: " + string.Join(", ", files) };
        if (recurring.Count > 0)
        {
            detail.Add("Reported again even after repair: " + string.Join(", ", recurring));
        }

        return detail;
    }

    /// <param name="files">At most three are named, then the count.</param>
    private static string Names(IReadOnlyList<string> files)
        => files.Count switch
        {
            1 => files[0],
            <= 3 => string.Join(", ", files.Take(files.Count - 1)) + " and " + files[files.Count - 1],
            _ => $"{string.Join(", ", files.Take(3))} and {files.Count - 3} more",
        };

    /// <summary>
    /// The first match wins, checked in this order, so output holding several phrases takes the
    /// earliest one listed.
    /// </summary>
    private static SfcConsole? SfcVerdict(string text)
    {
        if (Has(text, "unable to fix some of them")) { return SfcConsole.SomeUnrepaired; }
        if (Has(text, "successfully repaired them")) { return SfcConsole.Repaired; }
        if (Has(text, "did not find any integrity violations")) { return SfcConsole.Clean; }
        if (Has(text, "found integrity violations")) { return SfcConsole.Found; }
        return null;
    }

    public static StepOutcome Chkdsk(string volume, int exitCode, string consoleText)
    {
        var output = consoleText;

        // && binds first. The drive counts as clean with "found no problems", or with exit 0 and
        // neither "found problems" nor "error" anywhere in the text.
        if (Has(output, "found no problems") || exitCode == 0 && !Has(output, "found problems") && !Has(output, "error"))
        {
            return new StepOutcome(StepStatus.Succeeded, "No problems found",
                new[] { $"The file system on {volume} is healthy." });
        }

        // Exit code 3 also means the drive couldn't be checked at all, which its text says.
        if (Has(output, "cannot open volume") || Has(output, "access denied") || Has(output, "not supported"))
        {
            return new StepOutcome(StepStatus.Failed, "CHKDSK couldn't check this drive",
                new[] { $"Windows didn't allow {volume} to be checked." });
        }

        // Exit code 3 reaches here only when none of the "couldn't check" phrases above matched.
        if (Has(output, "spotfix") || Has(output, "fixed offline") ||
            Has(output, "found problems") || exitCode == 3)
        {
            return new StepOutcome(StepStatus.Attention, "File system problems found",
                new[]
                {
                    $"CHKDSK found problems on {volume} that can only be fixed while Windows isn't using the drive.",
                    "You can schedule the fix for the next restart. It usually takes a few minutes.",
                }, false, false, true);
        }

        return Unclear("CHKDSK", exitCode);
    }

    /// <summary>
    /// Only exit codes 0 and 3010 are read further. Without a Windows build, the old-copies test is
    /// skipped.
    /// </summary>
    public static StepOutcome Dism(RepairMode mode, int exitCode, string consoleText, string cbsSection,
        WindowsBuild? windows = null)
    {
        var summary = DismLog.Parse(cbsSection);

        switch (exitCode)
        {
            case 0:
            case 3010:
                {
                    // 3010: the repair worked but needs a restart before it applies
                    var needsRestart = exitCode == 3010;
                    // RestartRequiredByWindows is set only in repair mode. A check that exits 3010
                    // doesn't carry it.
                    var outcome = mode == RepairMode.Repair
                        ? DismRepair(summary, consoleText, exitCode, needsRestart) with { RestartRequiredByWindows = needsRestart }
                        : DismCheck(summary, consoleText, exitCode);

                    // The difference only matters when something was actually reported:
                    // on a clean run there is nothing to attribute
                    if (summary?.Detected > 0 && OldCopiesOnly(summary, cbsSection, windows) is { } old)
                    {
                        outcome = outcome with
                        {
                            Details = outcome.Details.Append(
                                    $"All of these are in {OldVersions(old)}. Windows keeps these older copies; SFC checks the files Windows actually runs.")
                                .ToArray(),
                            OnlyOldCopies = true,
                        };
                    }

                    // Both counts stay null when the log had no totals.
                    return outcome with { DetectedCorruption = summary?.Detected, RepairedCorruption = summary?.Repaired };
                }

            default:
                // Any other exit code is Failed. The code is printed as 8 hex digits, for example
                // 740 as 0x000002E4 and a negative HRESULT as 0x800F081F.
                return new StepOutcome(StepStatus.Failed, DismErrorTitle(exitCode),
                    new[] { DismErrorAdvice(exitCode), $"Error code 0x{exitCode:X8}." }, false, false, false, true);
        }
    }

    private static StepOutcome DismCheck(DismLog? summary, string consoleText, int exitCode)
    {
        if (summary?.Detected > 0 || Has(consoleText, "component store is repairable"))
        {
            return new StepOutcome(StepStatus.Attention, "Problems found in the component store",
                new[]
                {
                    summary?.Detected > 0 ? $"{Plural.Count(summary.Detected, "problem")} found." : "DISM says the component store can be repaired.",
                    "Nothing was changed, because this was a check only. Run Check and repair to fix them.",
                });
        }
        // A clean check needs either totals in the log or DISM's own clean phrase. Exit code 0
        // alone gives Unclear.
        if (summary is null && !Has(consoleText, "no component store corruption detected"))
        {
            return Unclear("DISM", exitCode);
        }

        return new StepOutcome(StepStatus.Succeeded, "No problems found",
            new[] { "Windows' store of known-good files is healthy." });
    }

    private static StepOutcome DismRepair(DismLog? summary, string consoleText, int exitCode, bool needsRestart)
    {
        if (summary is null)
        {
            // No readable log, but the console text or exit code can still carry a result
            if (Has(consoleText, "component store corruption was repaired"))
            {
                return new StepOutcome(StepStatus.Succeeded, "The component store was repaired",
                    new[]
                    {
                        "DISM says it repaired the damage it found.",
                        "Restart your PC to finish the repair before checking again. If the check still finds problems, repair again: with a lot of damage it can take a few rounds.",
                    }, NeedsRestart: true, RepairedSomething: true);
            }
            // Only the console phrase for success is left. Without it, the result is Unclear.
            if (!Has(consoleText, "restore operation completed successfully"))
            {
                return Unclear("DISM", exitCode);
            }

            return new StepOutcome(StepStatus.Succeeded, "The component store is healthy",
                new[]
                {
                    "DISM says its repair finished successfully.",
                    "Its log couldn't be read, so it isn't known whether anything had to be repaired. A restart finishes any repairs it made.",
                }, NeedsRestart: needsRestart);
        }

        // A partial repair: for example, 5 detected and 3 repaired gives "5 problems found, 3
        // repaired", with Attention status.
        if (summary.Detected > 0 && summary.Repaired < summary.Detected)
        {
            return new StepOutcome(StepStatus.Attention, "Some damage couldn't be repaired",
                new[]
                {
                    $"{Plural.Count(summary.Detected, "problem")} found, {summary.Repaired:N0} repaired.",
                    "Make sure you're connected to the internet, restart, and run it again. With a lot of damage it can take a few rounds.",
                }, needsRestart, summary.Repaired > 0, false, true);
        }

        // Reached when every problem found was repaired (Repaired ≥ Detected).
        if (summary.Detected > 0)
        {
            return new StepOutcome(StepStatus.Succeeded, "The component store was repaired",
                new[]
                {
                    $"{Plural.Count(summary.Detected, "problem")} found and repaired.",
                    "Restart your PC to finish the repair before checking again. If the check still finds problems, repair again: with a lot of damage it can take a few rounds.",
                }, NeedsRestart: true, RepairedSomething: true);
        }

        // Nothing was detected. A 3010 exit still asks for a restart.
        return new StepOutcome(StepStatus.Succeeded, "No problems found",
            new[] { "Windows' store of known-good files is healthy." }, NeedsRestart: needsRestart);
    }

    /// <summary>
    /// Whether the damage DISM found was only in Windows' previous versions of components,
    /// and which versions those are.
    ///
    /// <para>The component store keeps superseded servicing versions around for rollback.
    /// SFC verifies the files the system actually runs, so damage confined to a superseded
    /// version is inert.</para>
    ///
    /// <para>Requires that every corrupt payload is present, each equal to one of the
    /// machine's own superseded versions. A payload that fails that test could be current,
    /// and then the repair is the right one.</para>
    /// </summary>
    private static List<ComponentVersion>? OldCopiesOnly(DismLog? summary, string cbs, WindowsBuild? windows)
    {
        if (windows is null)
        {
            return null;
        }

        var corrupt = ComponentVersion.CorruptPayloads(cbs);

        // Every corrupt payload line must have been read as a version.
        if (corrupt.Count == 0 || corrupt.Count != ComponentVersion.CorruptPayloadLines(cbs))
        {
            return null;
        }
        // Fewer payloads than DISM detected means some damage isn't accounted for.
        if (summary is not null && corrupt.Count < summary.Detected)
        {
            return null;
        }
        // One current payload is enough to keep the repair advice as it is.
        return corrupt.All(windows.IsOld) ? corrupt.ToList() : null;
    }

    private static string OldVersions(IReadOnlyList<ComponentVersion> components)
    {
        var builds = components.Select(c => $"10.0.{c.Build}.{c.Revision}").Distinct().ToList();
        // For example, 5 builds show the first three, then "and 2 more".
        var list = string.Join(", ", builds.Take(3)) + (builds.Count > 3 ? $" and {builds.Count - 3} more" : string.Empty);
        return $"old version{(builds.Count == 1 ? string.Empty : "s")} ({list}) of Windows parts that later updates replaced";
    }

    /// <summary>
    /// unchecked is needed because these HRESULTs exceed int.MaxValue, and the exit code arrives as
    /// a negative int.
    /// </summary>
    private static string DismErrorTitle(int code) => code switch
    {
        unchecked((int)0x800F081F) or unchecked((int)0x800F0906) or unchecked((int)0x800F0950)
            => "DISM couldn't get the files it needs",                          // CBS_E_SOURCE_MISSING
        740 => "DISM needs administrator rights",                               // ERROR_ELEVATION_REQUIRED
        1726 or 1727 => "The Windows servicing service stopped responding",     // RPC_S_CALL_FAILED / _NOT_AVAILABLE
        unchecked((int)0x800F0907) => "A policy on this PC blocks DISM from downloading repairs",
        unchecked((int)0x800F0922) => "DISM couldn't finish the repair",
        _ => "DISM didn't finish",
    };

    private static string DismErrorAdvice(int code) => code switch
    {
        unchecked((int)0x800F081F) or unchecked((int)0x800F0906) or unchecked((int)0x800F0950)
            => "It downloads good copies of damaged files from Windows Update. Check your internet connection and that Windows Update works, then try again.",
        740 => "Restart Maintenance Machine as administrator.",
        1726 or 1727 => "Restart the PC and try again.",
        unchecked((int)0x800F0907) => "Your organization's settings stop Windows Update from supplying repair files. Ask whoever manages this PC.",
        _ => "Restart the PC and try again. If it keeps failing, Windows may need an in-place repair install.",
    };

    /// <summary>
    /// A tool can exit cleanly without producing a result this code recognises (an English
    /// phrase that changed upstream, a locale this isn't translated into, or output that
    /// isn't text at all). That is never reported as healthy.
    /// </summary>
    private static StepOutcome Unclear(string tool, int exitCode) => new(StepStatus.Attention, "The result wasn't clear",
        new[]
        {
            $"{tool} finished (code {exitCode}) but its result couldn't be confirmed, so it isn't reported as healthy.",
            "Open the log for details.",
        });

    /// <summary>
    /// The match is ordinal and ignores case, so a translated tool output matches none of these
    /// English phrases.
    /// </summary>
    private static bool Has(string text, string phrase) => text.Contains(phrase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null for zero or less, so callers fall back to generic text. For example, 1 gives "1 file"
    /// and 3 gives "3 files".
    /// </summary>
    private static string? Count(int n, string noun) => n > 0 ? $"{n} {noun}{(n == 1 ? string.Empty : "s")}" : null;

    /// <summary>
    /// What DISM reported this run, read from the last "Total Detected Corruption" and
    /// "Total Repaired Corruption" lines of the CBS log. Null when the log has no totals.
    /// </summary>
    public sealed partial record DismLog(int Detected, int Repaired)
    {
        /// <summary>
        /// The last totals in the section are used. Detected totals without a Repaired line give
        /// Repaired 0.
        /// </summary>
        public static DismLog? Parse(string cbs)
        {
            var totals = DetectedRegex().Matches(cbs);
            if (totals.Count == 0)
            {
                return null;
            }

            var repairs = RepairedRegex().Matches(cbs);
            return new DismLog(
                int.Parse(totals[^1].Groups[1].Value, CultureInfo.InvariantCulture),
                repairs.Count == 0 ? 0 : int.Parse(repairs[^1].Groups[1].Value, CultureInfo.InvariantCulture));
        }

        [GeneratedRegex(@"Total Detected Corruption:\s*(\d+)")] private static partial Regex DetectedRegex();
        [GeneratedRegex(@"Total Repaired Corruption:\s*(\d+)")] private static partial Regex RepairedRegex();
    }

    /// <summary>
    /// What SFC reported this run.
    ///
    /// <para>Files are kept per file, not flattened into one number. Damage lines that named
    /// no file are counted in <see cref="Unnamed"/> rather than dropped.</para>
    /// </summary>
    /// <param name="VerifyCompleted">Whether the log says the verification or repair completed.</param>
    public sealed partial record SfcLog(int Repaired, int CannotRepair, bool VerifyCompleted, int Damaged = 0)
    {
        /// <summary>
        /// Files the log named, deduplicated case-insensitively, in the order first seen. Each
        /// keeps the latest verdict that names it, because a file repaired later in the scan is
        /// settled now.
        /// </summary>
        public IReadOnlyList<string> Files { get; init; } = Array.Empty<string>();

        /// <summary>Unrepaired lines that named no file, counted individually.</summary>
        public int Unnamed { get; init; }

        public static SfcLog Parse(string cbs, IReadOnlyCollection<string>? exclude = null)
        {
            // Case-insensitive: the same file can be written in different spellings.
            var files = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            bool Excluded(string name) => exclude?.Contains(name, StringComparer.OrdinalIgnoreCase) == true;

            // A file keeps the position where it was first seen but takes its latest state.
            void Note(string name, bool? state)
            {
                if (!files.ContainsKey(name))
                {
                    order.Add(name);
                }
                files[name] = state;
            }

            var unnamed = 0;
            foreach (var raw in cbs.Split('\n'))
            {
                // Pnp lines are handled first and never reach the [SR] checks.
                var pnpAt = raw.IndexOf("[Pnp] ", StringComparison.Ordinal);
                if (pnpAt >= 0 && PnpFile(raw[(pnpAt + 6)..]) is { } pnp)
                {
                    // A repair wins over an earlier verdict; a later corrupt line doesn't undo it.
                    if (!Excluded(pnp.Name))
                    {
                        // A repaired line sets true. A corrupt line keeps the state already held,
                        // which is null for a new file, so that file counts as damaged but neither
                        // repaired nor unrepaired.
                        Note(pnp.Name, pnp.Repaired ? true : files.GetValueOrDefault(pnp.Name));
                    }
                    continue;
                }

                var srAt = raw.IndexOf("[SR] ", StringComparison.Ordinal);
                // An [SR] line that records no repair verdict is skipped entirely.
                if (srAt < 0 || Kind(raw[(srAt + 5)..]) is not { } repaired)
                {
                    continue;
                }
                if (FileName(raw[(srAt + 5)..]) is { } name)
                {
                    if (!Excluded(name))
                    {
                        Note(name, repaired);
                    }
                    continue;
                }
                // A line that went unfixed still counts, even without a filename.
                if (!repaired)
                {
                    // A repaired line without a name is dropped, since it leaves nothing to act
                    // on.
                    unnamed++;
                }
            }
            // For example, a.dll repaired, b.dll unrepaired and one unnamed failed line give
            // Repaired 1, CannotRepair 2, Damaged 3 and Unnamed 1. Excluded files count nowhere.
            return new SfcLog(
                files.Values.Count(f => f == true), files.Values.Count(f => f == false) + unnamed,
                cbs.Contains("[SR] Verify complete", StringComparison.Ordinal)
                    || cbs.Contains("[SR] Repair complete", StringComparison.Ordinal),
                files.Count + unnamed)
            { Files = order, Unnamed = unnamed };
        }

        /// <summary>The Pnp line form: <c>Corrupt file: {file}</c> or <c>Repaired file: {file}</c>.</summary>
        private static (string Name, bool Repaired)? PnpFile(string entry)
        {
            bool repaired;
            string file;
            if (entry.StartsWith("Corrupt file:", StringComparison.Ordinal))
            {
                repaired = false;
                file = entry["Corrupt file:".Length..];
            }
            else if (entry.StartsWith("Repaired file:", StringComparison.Ordinal))
            {
                repaired = true;
                file = entry["Repaired file:".Length..];
            }
            else
            {
                return null;
            }

            // Quotes and the path are stripped, so "C:\Windows\System32\x.dll" becomes x.dll. A
            // name left empty gives null.
            var name = file.Trim().Trim('"').Split('\\')[^1].Trim();
            return name.Length == 0 ? null : (name, repaired);
        }

        /// <summary>
        /// Whether a <c>[SR]</c> line records a repair and whether it succeeded.
        /// </summary>
        private static bool? Kind(string entry)
        {
            // Prefixes are matched ordinally and case-sensitively, at the very start of the text
            // after "[SR] ".
            if (entry.StartsWith("Cannot repair member file", StringComparison.Ordinal)
                || entry.StartsWith("Could not reproject corrupted file", StringComparison.Ordinal))
            {
                return false;
            }
            if (entry.StartsWith("Repairing corrupted file", StringComparison.Ordinal)
                || entry.StartsWith("Repaired file", StringComparison.Ordinal)
                || entry.StartsWith("Repairing file", StringComparison.Ordinal))
            {
                return true;
            }
            return null;
        }

        private static string? FileName(string entry)
        {
            // Quoted by convention, but not by guarantee: an unquoted path falls back to the
            // word before "from" or "by", and then to the last word on the line.
            var cut = -1;
            // The earliest marker wins, which is where the quoted path ends.
            foreach (var tail in new[] { "\" of ", "\" from ", "\" by ", "\";" })
            {
                var at = entry.IndexOf(tail, StringComparison.Ordinal);
                if (at >= 0 && (cut < 0 || at < cut))
                {
                    cut = at;
                }
            }

            // cut must be above 0 so there is room for an opening quote. The search runs backwards
            // from just before the marker.
            var start = cut > 0 ? entry.LastIndexOf('"', cut - 1) : -1;
            // The fallbacks are the quoted path, then the word before " from " or " by ", then the
            // last word on the line.
            var path = start >= 0
                ? entry[(start + 1)..cut]
                : UnquotedPath().Match(entry) is { Success: true } m ? m.Groups[1].Value
                : entry.TrimEnd().Split(' ')[^1];

            var name = path?.Split('\\')[^1].Trim();
            return string.IsNullOrEmpty(name) ? null : name;
        }

        [GeneratedRegex(@"(\S+) (?:from|by) ")] private static partial Regex UnquotedPath();
    }

    /// <summary>
    /// SFC.EXE's own summary, as read from its console output.
    /// </summary>
    private enum SfcConsole { Clean, Found, Repaired, SomeUnrepaired }
}
