using System.Globalization;
using System.Text.RegularExpressions;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// Interprets a month of counted events as problems, and works out whether the fixes the app ran since have helped.
///
/// A pure analysis with no I/O: the caller queries the log once (<see cref="Queries"/>) and passes the events in, together with the app's own activity.
/// </summary>
public static partial class ProblemAnalysis
{
    /// <summary>
    /// These are compared with == in the switches below, so each must match the provider name in
    /// the log exactly, case included.
    /// </summary>
    public const string WerSystem = "Microsoft-Windows-WER-SystemErrorReporting";
    public const string KernelPower = "Microsoft-Windows-Kernel-Power";
    public const string KernelGeneral = "Microsoft-Windows-Kernel-General";
    public const string Ntfs = "Microsoft-Windows-Ntfs";
    public const string Whea = "Microsoft-Windows-WHEA-Logger";
    public const string WindowsUpdate = "Microsoft-Windows-WindowsUpdateClient";
    public const string MemoryDiagnostics = "Microsoft-Windows-MemoryDiagnostics-Results";
    public const string ServiceControl = "Service Control Manager";
    public const string OwnSource = "Maintenance Machine";

    /// <summary>0x80073D02: a Store app update couldn't be installed because the app was in use.</summary>
    public const int StoreAppInUse = unchecked((int)0x80073D02);

    /// <summary>
    /// <paramref name="since"/> and <paramref name="now"/> bound the window being examined. <paramref name="lastCheck"/> decides what is "new": a problem
    /// whose latest occurrence is after it. <paramref name="oldestEntry"/> is reported only when the log doesn't reach back to the start of the window.
    /// </summary>
    public static ProblemReport Analyze(IReadOnlyList<LogEvent> events, IReadOnlyList<ActivityEntry> activity, DateTimeOffset since, DateTimeOffset now,
        DateTimeOffset? lastCheck, DateTimeOffset? oldestEntry = null)
    {
        // Both ends of the window are inclusive. Fixes are cut to the same window, so a fix older
        // than the month is never linked to a problem.
        List<LogEvent> inWindow = events.Where(e => e.Time >= since && e.Time <= now).ToList();
        List<ActivityEntry> fixes = activity.Where(a => a.Time >= since && a.Time <= now).ToList();

        // Each row is classified by provider and event id, and joins the group for its kind and subject.
        List<(ProblemKind Kind, string? Subject, List<LogEvent> Events)> groups = [];

        // Events are sorted here so that each group's events, and therefore a finding's Events,
        // run oldest first.
        foreach (LogEvent e in inWindow.OrderBy(e => e.Time))
        {
            switch (e.Provider)
            {
                // The when applies to both providers, so 1001 from either one counts as a blue
                // screen.
                case WerSystem or "BugCheck" when e.Id == 1001:
                    Add(ProblemKind.BlueScreen, null, e); break;
                // A 41 counts as an unexpected restart only when it carries no bugcheck code, or
                // one that can't be read. A 41 that carries a code is not counted here.
                case KernelPower when e.Id == 41 && BugcheckCode(e) == 0:
                    Add(ProblemKind.UnexpectedRestart, null, e); break;
                case "EventLog" when e.Id == 6008:
                    Add(ProblemKind.UnexpectedRestart, null, e); break;
                // 153 joins the same group as the real errors. Judge and Describe tell a 153-only
                // group apart.
                case "disk" when e.Id is 7 or 11 or 51 or 153:
                    Add(ProblemKind.DriveErrors, DiskName(e), e); break;
                // 98 counts only at levels 1 to 3, so a level 0 or informational 98 is skipped.
                case Ntfs when e.Id == 55 || (e.Id == 98 && e.Level is > 0 and <= 3):
                    Add(ProblemKind.FileSystemErrors, VolumeName(e), e); break;
                case Whea when e.Id is 1 or 17 or 18 or 19 or 47:
                    Add(ProblemKind.HardwareErrors, null, e); break;
                // This case must stay above the general event 20 case, because the first matching
                // case wins. Otherwise store-app waits would be reported as update failures.
                case WindowsUpdate when e.Id == 20 && IsStoreAppWaiting(e):
                    Add(ProblemKind.StoreUpdatesWaiting, null, e); break;
                case WindowsUpdate when e.Id == 20:
                    // The update's title is the subject, so repeated failures of one update form
                    // one finding. Untitled failures all share "An update".
                    Add(ProblemKind.UpdateFailures, Data(e, 1) ?? "An update", e); break;
                case "Application Error" when e.Id == 1000:
                    Add(ProblemKind.AppCrashes, Data(e, 0) ?? "An app", e); break;
                case "Application Hang" when e.Id == 1002:
                    Add(ProblemKind.AppHangs, Data(e, 0) ?? "An app", e); break;
                case "Display" when e.Id == 4101:
                    Add(ProblemKind.GraphicsResets, null, e); break;
                case MemoryDiagnostics when e.Id == 1202:
                    Add(ProblemKind.MemoryTestErrors, null, e); break;
                case ServiceControl when e.Id is 7031 or 7034:
                    Add(ProblemKind.ServiceRestarting, Data(e, 0) ?? "A background program", e); break;
            }
        }

        List<ProblemFinding> findings = [];

        foreach ((ProblemKind kind, string? subject, List<LogEvent> occurrences) in groups)
        {
            // Restarts are counted per episode. Every other kind counts each event.
            int count = kind == ProblemKind.UnexpectedRestart ? Incidents(occurrences) : occurrences.Count;

            if (Judge(kind, occurrences, count) is not { } severity)
            {
                // Not worth showing: below the threshold for its kind.
                continue;
            }

            DateTimeOffset first = occurrences.Min(e => e.Time);
            DateTimeOffset last = occurrences.Max(e => e.Time);
            (string title, string lead, string guidance) = ProblemText.Describe(kind, subject, count, occurrences);

            IReadOnlySet<ActivityKind> related = RelatedFixKinds(kind);
            // This is the most recent related fix inside the window. MaxBy gives null when there
            // is none.
            ActivityEntry? fix = related.Count > 0
                ? fixes.Where(a => related.Contains(a.Kind)).MaxBy(a => a.Time)
                : null;
            // An occurrence at the fix's exact time counts as happening again, not as fixed.
            FixRelation relation = fix is null ? FixRelation.None
                : last < fix.Time ? FixRelation.NotSinceFix
                : FixRelation.AgainAfterFix;

            // The +1 relies on the severities being consecutive and ordered Note < NeedsAttention
            // < ActNow. Quiet since the fix drops to Note. Seen both before and after the fix
            // raises one step, e.g. NeedsAttention to ActNow, never past ActNow. Starting only
            // after the fix keeps the judged severity.
            ProblemSeverity adjusted = relation switch
            {
                FixRelation.NotSinceFix => ProblemSeverity.Note,
                FixRelation.AgainAfterFix when first < fix!.Time => (ProblemSeverity)Math.Min((int)severity + 1, (int)ProblemSeverity.ActNow),
                _ => severity,
            };

            string? effect = fix is null ? null
                : relation == FixRelation.NotSinceFix ? $"Hasn't happened since your {ProblemText.FixName(fix.Kind)} on {Day(fix.Time)}."
                : first < fix.Time ? $"Happened again after your {ProblemText.FixName(fix.Kind)} on {Day(fix.Time)}."
                : $"Started after your {ProblemText.FixName(fix.Kind)} on {Day(fix.Time)}.";

            // A finding is new only when its latest occurrence is after the last check; with no
            // earlier check, nothing is new. A 30-day window reads "in the last 30 days".
            findings.Add(new ProblemFinding(kind, subject, title, lead, guidance, adjusted, count, first, last, occurrences,
                lastCheck is { } seen && last > seen, relation, fix, $"Last on {Day(last)} ({LastRepairRun.Ago(now - last, last)}) · {Times(count)} in the last {(int)Math.Round((now - since).TotalDays)} days",
                effect));
        }

        // Worst first, then anything new, then the most recent.
        List<ProblemFinding> ordered = findings
            .OrderByDescending(f => f.Severity)
            .ThenByDescending(f => f.NewSinceLastCheck)
            .ThenByDescending(f => f.Last)
            .ToList();

        // The oldest entry is passed on only when it is later than since, meaning the log covers
        // less than the window.
        return new ProblemReport(since, ordered, Timeline(inWindow, ordered, fixes), lastCheck,
            oldestEntry is { } oldest && oldest > since ? oldest : null);

        // groups holds tuples, so existing is a copy, but its list is the same object: adding to
        // it grows the stored group. With no match, FirstOrDefault gives the default tuple, whose
        // Events is null.
        void Add(ProblemKind kind, string? subject, LogEvent e)
        {
            (ProblemKind Kind, string? Subject, List<LogEvent> Events) existing = groups.FirstOrDefault(g => g.Kind == kind && g.Subject == subject);
            if (existing.Events is null)
            {
                groups.Add((kind, subject, [e]));
            }
            else
            {
                existing.Events.Add(e);
            }
        }
    }

    // What each kind is worth reporting at. Below the threshold a kind is not reported at all rather than shown as a Note.
    private static ProblemSeverity? Judge(ProblemKind kind, IReadOnlyList<LogEvent> events, int count) => kind switch
    {
        // A crash is worth showing even once; two or more are worth acting on.
        ProblemKind.BlueScreen => count >= 2 ? ProblemSeverity.ActNow : ProblemSeverity.NeedsAttention,
        // Counted per episode (see Incidents), since one restart can log both Kernel-Power 41 and EventLog 6008.
        ProblemKind.UnexpectedRestart => count < 3 ? ProblemSeverity.Note : ProblemSeverity.NeedsAttention,
        // 7, 11 and 51 are errors; 153 on its own is Windows retrying rather than failing.
        ProblemKind.DriveErrors =>
            events.Any(e => e.Id is 7 or 11 or 51) ? ProblemSeverity.ActNow : ProblemSeverity.Note,
        ProblemKind.FileSystemErrors => ProblemSeverity.NeedsAttention,
        // A fatal hardware error (WHEA 18) is worth acting on; without one, a handful is noise, many is a pattern.
        ProblemKind.HardwareErrors =>
            events.Any(e => e.Id == 18) ? ProblemSeverity.ActNow :
            count >= 3 ? ProblemSeverity.NeedsAttention : ProblemSeverity.Note,
        ProblemKind.UpdateFailures => count >= 2 ? ProblemSeverity.NeedsAttention : ProblemSeverity.Note,
        ProblemKind.StoreUpdatesWaiting => ProblemSeverity.Note,
        ProblemKind.AppCrashes => count >= 3 ? ProblemSeverity.NeedsAttention : ProblemSeverity.Note,
        ProblemKind.AppHangs => count >= 5 ? ProblemSeverity.Note : null,
        ProblemKind.GraphicsResets => count >= 3 ? ProblemSeverity.NeedsAttention : ProblemSeverity.Note,
        ProblemKind.MemoryTestErrors => ProblemSeverity.ActNow,
        ProblemKind.ServiceRestarting => count >= 20 ? ProblemSeverity.Note : null,
        _ => null,
    };

    /// <summary>
    /// Kinds with no related fix kind get an empty set, which leaves their relation as None.
    /// </summary>
    public static IReadOnlySet<ActivityKind> RelatedFixKinds(ProblemKind kind) => kind switch
    {
        ProblemKind.BlueScreen or ProblemKind.UnexpectedRestart or ProblemKind.UpdateFailures =>
            new HashSet<ActivityKind> { ActivityKind.WindowsRepair },
        ProblemKind.FileSystemErrors =>
            new HashSet<ActivityKind> { ActivityKind.WindowsRepair, ActivityKind.ChkdskScheduled },
        _ => new HashSet<ActivityKind>(),
    };

    // Each problem becomes one entry per day, stamped with that day's most recent occurrence, so the errors it stands for don't each take a row in the
    // timeline.
    private static IReadOnlyList<TimelineEntry> Timeline(IReadOnlyList<LogEvent> events, IReadOnlyList<ProblemFinding> findings, IReadOnlyList<ActivityEntry> fixes)
    {
        List<TimelineEntry> timeline = [];

        // The order of adding matters only on equal times. The final sort is stable, so fixes stay
        // ahead of events and problems stamped at the same moment.
        foreach (ActivityEntry a in fixes)
        {
            timeline.Add(new TimelineEntry(a.Time, TimelineKind.Fix, $"{ProblemText.FixTitle(a.Kind)} ({OwnSource}): {a.Summary}", null));
        }

        foreach (LogEvent e in events)
        {
            switch (e.Provider)
            {
                case KernelGeneral when e.Id == 12:
                    timeline.Add(new TimelineEntry(e.Time, TimelineKind.Restart, "Windows started", null));
                    break;
                case WindowsUpdate when e.Id == 19:
                    // Data 0 holds the update title. An update without one is left out.
                    string? name = Data(e, 0);
                    if (name is not null && !IsRoutineUpdate(name))
                    {
                        timeline.Add(new TimelineEntry(e.Time, TimelineKind.Update, $"Windows update installed: {name}", null));
                    }
                    break;
                // Wininit 1001 is read from the Application log, not System.
                case "Wininit" when e.Id == 1001:
                    timeline.Add(new TimelineEntry(e.Time, TimelineKind.StartupCheck, "Windows checked a drive at start-up (CHKDSK)", null));
                    break;
            }
        }

        // Store app waits are left out of the timeline but stay in the findings.
        foreach (ProblemFinding f in findings.Where(f => f.Kind != ProblemKind.StoreUpdatesWaiting))
        {
            // Days follow local time, the same way Day words them.
            foreach (IGrouping<DateTime, LogEvent> day in f.Events.GroupBy(e => e.Time.ToLocalTime().Date))
            {
                // The day's own count in a title worded for it (f.Title holds the month's), restarts counted per episode as the finding counts them.
                List<LogEvent> onDay = day.ToList();
                int count = f.Kind == ProblemKind.UnexpectedRestart ? Incidents(onDay) : onDay.Count;
                // Each day's entry carries the whole finding's severity, not one judged for that
                // day alone.
                timeline.Add(new TimelineEntry(day.Max(e => e.Time), TimelineKind.Problem,
                    ProblemText.Describe(f.Kind, f.Subject, count, onDay).Title, f.Severity));
            }
        }

        // Newest first.
        return timeline.OrderByDescending(e => e.Time).ToList();
    }

    // One unexpected restart often logs both EventLog 6008 and Kernel-Power 41. An event within ten minutes of the previous one belongs to the same episode.
    private static int Incidents(IReadOnlyList<LogEvent> events)
    {
        var incidents = 0;
        DateTimeOffset? previous = null;
        foreach (LogEvent e in events.OrderBy(e => e.Time))
        {
            // The gap is measured from the previous event, not from the episode's start, so events
            // each under ten minutes apart chain into one episode. E.g. 10:00, 10:04 and 10:12
            // make one episode; a further one at 10:30 makes two. No events gives 0.
            if (previous is not { } seen || e.Time - seen > TimeSpan.FromMinutes(10))
            {
                incidents++;
            }

            previous = e.Time;
        }

        return incidents;
    }

    private static long BugcheckCode(LogEvent e)
    {
        string? code = Data(e, 0);
        // Only a plain decimal parses. A missing, blank or unparsable code gives 0, which Analyze
        // reads as no bugcheck.
        return code is not null && long.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
    }

    private static bool IsStoreAppWaiting(LogEvent e)
    {
        string? code = Data(e, 0);
        // The parsed value is compared with the signed int form of 0x80073D02, so only a code
        // logged as that signed decimal matches. Hex text, or an unsigned value beyond int range,
        // fails to parse.
        return code is not null && int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value == StoreAppInUse;
    }

    // Store app updates are titled by a 12-character Store product id followed by a hyphen. Those and Defender security intelligence updates are routine
    // background updating, not something a person installed, so they stay out of the timeline.
    [GeneratedRegex(@"^[0-9A-Z]{12}-")]
    public static partial Regex StorePackage();

    /// <summary>
    /// Either test marks an update as routine. The Security Intelligence check ignores case; the
    /// Store pattern needs uppercase.
    /// </summary>
    private static bool IsRoutineUpdate(string title) =>
        title.Contains("Security Intelligence", StringComparison.OrdinalIgnoreCase) || StorePackage().IsMatch(title);

    // Disk events name the disk either as "\Device\Harddisk1\DR1" or as "Disk 1"; both forms give its number.
    private static string? DiskName(LogEvent e)
    {
        // Data and message are joined so either form can be found. The first match wins.
        string text = string.Join(" ", e.Data) + " " + e.Message;
        Match number = DiskNumber().Match(text);
        return number.Success ? $"Disk {number.Groups["n"].Value}" : null;
    }

    private static string? VolumeName(LogEvent e)
    {
        // Only an uppercase letter and colon followed by a space, a backslash, ')' or the end
        // count, e.g. "C:". The first such match wins.
        Match letter = DriveLetter().Match(string.Join(" ", e.Data) + " " + e.Message);
        return letter.Success ? letter.Value : null;
    }

    /// <summary>
    /// An index past the end, or a blank value, gives null so the callers' fallbacks apply. Values
    /// are trimmed.
    /// </summary>
    private static string? Data(LogEvent e, int index) =>
        index < e.Data.Count && !string.IsNullOrWhiteSpace(e.Data[index]) ? e.Data[index].Trim() : null;

    // "your 26 June update": the date rides along rather than making the person go and work it out.
    public static string Day(DateTimeOffset time) => time.ToLocalTime().ToString("d MMMM", CultureInfo.CurrentCulture);

    /// <summary>
    /// E.g. 1 gives "once", 2 gives "twice" and 5 gives "5 times".
    /// </summary>
    private static string Times(int count) => count switch { 1 => "once", 2 => "twice", _ => $"{count} times" };

    [GeneratedRegex(@"(?:Harddisk|Disk )(?<n>\d+)")]
    private static partial Regex DiskNumber();

    [GeneratedRegex(@"\b[A-Z]:(?=[\s\\)]|$)")]
    private static partial Regex DriveLetter();

    /// <summary>
    /// Analyze and Timeline only see events listed here. A provider or id added to their switches
    /// needs adding here too, under the right log.
    /// </summary>
    public static IReadOnlyList<EventQuery> Queries { get; } =
    [
        new(LogName.System, WerSystem, [1001]),
        new(LogName.System, "BugCheck", [1001]),
        new(LogName.System, KernelPower, [41]),
        new(LogName.System, "EventLog", [6008]),
        new(LogName.System, "disk", [7, 11, 51, 153]),
        new(LogName.System, Ntfs, [55, 98]),
        new(LogName.System, Whea, [1, 17, 18, 19, 47]),
        new(LogName.System, WindowsUpdate, [19, 20]),
        new(LogName.System, "Display", [4101]),
        new(LogName.System, MemoryDiagnostics, [1201, 1202]),
        new(LogName.System, ServiceControl, [7031, 7034]),
        new(LogName.System, KernelGeneral, [12]),
        new(LogName.System, "User32", [1074]),
        new(LogName.Application, "Application Error", [1000]),
        new(LogName.Application, "Application Hang", [1002]),
        new(LogName.Application, "Wininit", [1001]),
    ];
}
