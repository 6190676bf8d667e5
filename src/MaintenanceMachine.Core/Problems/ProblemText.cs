/*
 * Describe turns a problem kind, its subject, how often it happened and its log events into a
 * title, an explanation and advice. The count picks singular or repeated wording, and the event
 * IDs pick between variants for drive and hardware errors. StoreAppNames and StoreName turn Store
 * package names from event data into readable app names for the waiting-updates text. FixName,
 * FixTitle and Severity map activity kinds and severities to display labels, and FixName falls
 * back on FixTitle for most kinds.
 */
using System.Text.RegularExpressions;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// Turns raw findings into plain-language text.
/// </summary>
public static partial class ProblemText
{
    /// <summary>The title, plain-language explanation and what to do, in the person's words.</summary>
    public static (string Title, string WhatItMeans, string WhatToDo) Describe(
        ProblemKind kind, string? subject, int count, IReadOnlyList<LogEvent> events)
    {
        // Only the app crash and hang texts use this; a null or blank subject reads "An app", as
        // in "An app keeps crashing (3 times)". The other branches use the subject directly or
        // give their own fallback.
        var app = AppName(subject);
        // Order matters: the guarded DriveErrors case must stay above the general one or it is
        // never reached. All on an empty event list is true, so drive errors with no events get
        // the milder retry wording. Any kind without its own case gets the background-program
        // restart wording. For example, count 1 gives "Windows crashed with a blue screen", and
        // count 4 gives "... 4 times".
        return kind switch
        {
            ProblemKind.BlueScreen =>
                (count == 1
                    ? "Windows crashed with a blue screen"
                    : $"Windows crashed with a blue screen {count} times",
                 "Windows stopped suddenly to protect itself. The usual causes are a faulty driver, damaged Windows files or failing hardware.",
                 "Run Check and repair Windows. If it keeps happening, update your graphics and chipset drivers from the PC maker, and test the memory with Windows Memory Diagnostic."),

            ProblemKind.UnexpectedRestart =>
                (count == 1
                    ? "The PC switched off without shutting down"
                    : $"The PC switched off without shutting down {count} times",
                 "Windows found it hadn't been shut down properly: the power was cut, the power button was held down, or the PC restarted by itself.",
                 "If you didn't cause it, check the power cable and socket. Repeated sudden restarts can point at overheating or the power supply."),

            // Read errors are often harmless, especially on USB drives. Keep the tone honest.
            ProblemKind.DriveErrors when events.All(e => e.Id == 153) =>
                ((subject ?? "A drive") + " had to retry reading data",
                 "Windows had to try again to read part of the drive. Once in a while this is harmless, especially with USB drives.",
                 "Nothing to do unless it keeps happening. If it does, open Drive health."),

            ProblemKind.DriveErrors =>
                ((subject ?? "A drive") + " reported errors",
                 "Windows couldn't read or write parts of the drive. This is often an early sign a drive is failing.",
                 "Back up your files now, then open Drive health to check the drive."),

            ProblemKind.FileSystemErrors =>
                ("File-system errors on " + (subject ?? "a drive"),
                 "The drive's filing system (the index of where files are stored) has mistakes in it.",
                 "Schedule a CHKDSK fix from Windows repair. It runs at the next restart and repairs the filing system."),

            ProblemKind.HardwareErrors =>
                (events.Any(e => e.Id == 18)
                    ? "A serious hardware error happened"
                    : "Hardware reported errors it corrected",
                 events.Any(e => e.Id == 18)
                    ? "The processor, memory or another part reported an error it couldn't recover from."
                    : "A part of the PC (processor, memory, or a connection on the motherboard) reported errors it fixed itself. Occasional ones are normal; many are a warning sign.",
                 "Run Windows Memory Diagnostic, check Drive health, and make sure the PC isn't overheating (dust in fans and vents)."),

            ProblemKind.UpdateFailures =>
                (count == 1
                    ? "An update didn't install: " + subject
                    : "An update keeps failing to install: " + subject,
                 "Windows Update tried to install this and failed.",
                 "Restart the PC and let Windows Update try again. If it keeps failing, run Check and repair Windows: damaged Windows files are a common cause."),

            ProblemKind.StoreUpdatesWaiting =>
                ("Some app updates are waiting for the apps to close",
                 StoreAppNames(events) + " tried to update while open, so the update waited. This is normal and harmless.",
                 "Nothing to do: they update next time they're closed. Closing them now lets them update straight away."),

            ProblemKind.AppCrashes =>
                (count == 1
                    ? app + " crashed"
                    : $"{app} keeps crashing ({count} times)",
                 "The app closed unexpectedly.",
                 "Update the app (or reinstall it if it keeps happening). If many different apps crash, run Check and repair Windows."),

            ProblemKind.AppHangs =>
                // count 1 only for a day in the timeline: as findings, hangs and restarts are reported only when they repeat.
                (count == 1 ? app + " froze" : $"{app} keeps freezing ({count} times)",
                 "The app stopped responding and Windows had to close it or wait for it.",
                 "Update the app. If it keeps happening, reinstall it."),

            ProblemKind.GraphicsResets =>
                (count == 1
                    ? "The graphics driver stopped and recovered"
                    : $"The graphics driver stopped and recovered {count} times",
                 "The screen may have gone black for a moment while Windows restarted the graphics driver.",
                 "Update the graphics driver from NVIDIA, AMD or Intel (or the PC maker)."),

            ProblemKind.MemoryTestErrors =>
                ("Windows Memory Diagnostic found memory errors",
                 "The memory (RAM) failed Windows' own test. Faulty memory causes crashes and damaged files.",
                 "The memory needs replacing. Back up your files and contact the PC maker or a repair shop."),

            _ =>
                (count == 1 ? subject + " stopped and was restarted" : $"{subject} keeps restarting ({count} times)",
                 "A background program stopped unexpectedly and Windows restarted it.",
                 "If you don't use this program, uninstall it. Otherwise update it.")
        };
    }

    /// <summary>An activity entry's kind as a noun: "Windows repair", "CHKDSK fix".</summary>
    public static string FixName(ActivityKind kind) => kind switch
    {
        ActivityKind.WindowsRepair => "Windows repair",
        ActivityKind.ChkdskScheduled => "CHKDSK fix",
        _ => FixTitle(kind).ToLowerInvariant()
    };

    /// <summary>
    /// Any kind not listed here, including any added later, reads "Printer removed". FixName
    /// lowercases this title for every kind except the two it names itself, so NetworkFix becomes
    /// "network fix" there. Changing a title here also changes that noun.
    /// </summary>
    public static string FixTitle(ActivityKind kind) => kind switch
    {
        ActivityKind.CheckMyPc => "Check my PC",
        ActivityKind.WindowsRepair => "Windows repair",
        ActivityKind.WindowsCheck => "Windows check",
        ActivityKind.ChkdskScheduled => "CHKDSK fix scheduled",
        ActivityKind.JunkCleanup => "Junk cleanup",
        ActivityKind.NetworkFix => "Network fix",
        ActivityKind.NetworkReset => "Network reset",
        ActivityKind.PrinterFix => "Printer fix",
        ActivityKind.PrintQueueDeepClean => "Print queue deep clean",
        _ => "Printer removed"
    };

    /// <summary>
    /// Only ActNow and NeedsAttention get their own labels; every other severity reads "Note".
    /// </summary>
    public static string Severity(ProblemSeverity severity) => severity switch
    {
        ProblemSeverity.ActNow => "Act now",
        ProblemSeverity.NeedsAttention => "Needs attention",
        _ => "Note"
    };

    /// <summary>How Check my PC's answers are worked out, for the Explain panel.</summary>
    public static IReadOnlyList<ExplanationSection> Explain() => new[]
    {
        new ExplanationSection(
            "What it shows",
            "Problems Windows recorded in its own logs: crashes, drive and file-system errors, hardware errors, failed updates, and apps that keep crashing. Only problems the app can explain are shown."),
        new ExplanationSection(
            "New and fixed",
            "Each problem says when it last happened, whether it's new since your last Check my PC, and whether it has happened since the fix that addresses it."),
        new ExplanationSection(
            "Nothing is changed",
            "Windows' logs are only read, never cleared. Maintenance Machine adds its own entries (repairs and fixes) so they appear in the timeline and in Windows' Event Viewer.")
    };

    /// <summary>
    /// Null, empty or whitespace-only subjects become "An app"; the null-forgiving operator only
    /// silences the nullable warning after that check.
    /// </summary>
    static string AppName(string? subject) => string.IsNullOrWhiteSpace(subject) ? "An app" : subject!;

    /// <summary>
    /// Names the store apps waiting to update: the two seen most often by name, the rest as a count.
    /// </summary>
    public static string StoreAppNames(IReadOnlyList<LogEvent> events)
    {
        // The package name is read from each event's second data item; events with fewer than two
        // items give an empty string, which StoreName leaves empty and the length filter drops.
        // Names are grouped after conversion, so two packages that map to the same readable name
        // count together. OrderByDescending is stable, and GroupBy keeps the order in which names
        // first appear, so tied names stay in that order.
        var names = events
            .Select(e => e.Data.Count > 1 ? e.Data[1] : string.Empty)
            .Select(StoreName)
            .Where(n => n.Length > 0)
            .GroupBy(n => n)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .ToList();

        // With three names such as WhatsApp, Spotify and Xbox, the result is "WhatsApp, Spotify
        // and 1 other app"; with five, it ends "and 3 other apps". When no event yields a name,
        // the text stays generic.
        return names.Count switch
        {
            0 => "Some Microsoft Store apps",
            1 => names[0],
            2 => names[0] + " and " + names[1],
            _ => $"{names[0]}, {names[1]} and {names.Count - 2} other app{(names.Count == 3 ? "" : "s")}"
        };
    }

    /// <summary>
    /// Turns a package family name into something a person would recognise.
    /// </summary>
    public static string StoreName(string title)
    {
        // Drop everything up to the first dash.
        var family = title.Contains('-') ? title[(title.IndexOf('-') + 1)..] : title;
        // Keep only the part after the last dot.
        family = family.Contains('.') ? family[(family.LastIndexOf('.') + 1)..] : family;

        // Example: "Update-Example.ZuneMusic" loses everything up to the dash, giving
        // "Example.ZuneMusic", then everything up to the last dot, giving "ZuneMusic", which the
        // case-insensitive lookup turns into "Media Player". An unknown "Example.PhotoEditor"
        // becomes "Photo Editor" through CamelBreak. A title ending in a dot leaves an empty name,
        // which StoreAppNames then discards.
        return KnownStoreApps.TryGetValue(family, out var pretty) ? pretty : CamelBreak().Replace(family, " $1").Trim();
    }

    /// <summary>Friendly names for the store apps people actually see update.</summary>
    static readonly Dictionary<string, string> KnownStoreApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WhatsAppDesktop"] = "WhatsApp",
        ["SpotifyMusic"] = "Spotify",
        ["YourPhone"] = "Phone Link",
        ["GamingApp"] = "Xbox",
        ["GamingServices"] = "Gaming Services",
        ["CrossDevice"] = "Cross Device Experience Host",
        ["WindowsStore"] = "Microsoft Store",
        ["ZuneMusic"] = "Media Player",
        ["WindowsTerminal"] = "Terminal",
        ["MicrosoftOfficeHub"] = "Microsoft 365",
        ["OutlookForWindows"] = "Outlook"
    };

    /// <summary>
    /// Matches a capital letter that directly follows a lowercase letter, so the replacement puts a
    /// space only at lower-to-upper boundaries: "PhotoEditor" becomes "Photo Editor". Runs of
    /// capitals and digits stay joined, so "HDRTool" is unchanged.
    /// </summary>
    [GeneratedRegex("(?<=[a-z])([A-Z])")]
    private static partial Regex CamelBreak();
}
