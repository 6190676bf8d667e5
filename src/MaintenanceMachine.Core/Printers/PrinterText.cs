using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Printers;

/// <summary>
/// The plain-English words used on screen, in the log and in the report.
///
/// Kept in one place so the repair's log, the wizard's verdict and the user's report
/// can never disagree, which they would if each built its own sentences.
/// </summary>
public static class PrinterText
{
    /// <summary>
    /// The headline for a printer's state, as something a visitor can read without any
    /// idea what a print spooler is.
    /// </summary>
    public static (string Headline, string Explanation) Verdict(
        PrinterVerdict verdict, PrinterInfo? printer) => verdict switch
    {
        // "Ready" is the good news, stated as such.
        PrinterVerdict.Ready => (
            "Your printer is ready",
            "Printing is on, the printer is ready and nothing is stuck in its queue."),

        // "Printing is off" tells you what's wrong with what you can do, rather than
        // naming an internal service.
        PrinterVerdict.SpoolerStopped => (
            "Printing is switched off in Windows",
            "The Print Spooler, the part of Windows that sends documents to printers, isn't running. " +
            "Starting it usually fixes this straight away."),

        PrinterVerdict.Paused => (
            "This printer is paused",
            "Someone (or something) paused it in Windows, so documents wait instead of printing."),

        PrinterVerdict.Unreachable => (
            "The printer doesn't answer",
            "Windows can't reach it on the network. It's probably switched off, asleep, off the Wi-Fi, " +
            "or has a new address."),

        PrinterVerdict.Offline when printer is not null && PrinterClassifier.AddressHidden(printer) =>
            PrinterClassifier.IsSharedPort(printer.PortName)
                // A printer exported to another PC over SMB. When this one reports it offline
                // the host is the thing to blame: Windows talks to the host, never the printer.
                ? ("The printer isn't answering Windows",
                    "Windows has lost touch with it. The computer that shares it is probably switched off or asleep.")
                // WSD, RAW and LPR: Windows knows the address and is at least talking to it.
                : ("The printer isn't answering Windows",
                    "Windows has lost touch with it. It's probably switched off, asleep or off the Wi-Fi."),

        PrinterVerdict.Offline => (
            "Windows thinks the printer is offline",
            "The printer answers, but Windows has marked it offline. Restarting the Print Spooler usually clears this."),

        PrinterVerdict.StuckJobs => (
            "A document is stuck in the queue",
            "One stuck document blocks everything behind it. Removing it usually gets printing going again."),

        // USB printers normally take their problem from the printer's own status rather
        // than ours, so the exact state is quoted.
        PrinterVerdict.HardwareProblem => (
            $"The printer needs attention: {PrinterClassifier.StateText(printer?.State ?? PrinterState.NeedsAttention).ToLowerInvariant()}",
            "This is something to sort out at the printer itself."),

        PrinterVerdict.Error => (
            "The printer reports an error",
            "Windows says the printer is in an error state. Restarting the Print Spooler often clears it."),

        _ => (
            "This printer isn't installed anymore",
            "Windows no longer lists it."),
    };

    /// <summary>
    /// What to tell a user for a physical printer fault.
    ///
    /// Deliberately not a link: the right instructions depend on the make and model, so
    /// this sends them looking for their own manual rather than inventing steps that
    /// might apply to someone else's machine.
    /// </summary>
    public static string HardwareAdvice(PrinterState state) => state switch
    {
        PrinterState.PaperJam =>
            "Open the printer and gently remove any jammed paper (the printer's screen or manual shows where), then close it.",
        PrinterState.PaperOut =>
            "Add paper to the tray, and make sure the tray is pushed all the way in.",
        PrinterState.TonerOut =>
            "Replace the empty ink cartridge or toner.",
        PrinterState.DoorOpen =>
            "Close every door and cover on the printer.",
        _ =>
            "Look at the printer's screen or lights for a message, and follow what it says.",
    };

    /// <summary>
    /// One job, as a single readable line.
    /// </summary>
    public static string JobLine(PrintJob job, DateTimeOffset now)
    {
        // A null, empty or whitespace-only owner drops the whole part, separator included, so the
        // line never shows a dangling " · ".
        var who = string.IsNullOrWhiteSpace(job.Owner) ? "" : $" · {job.Owner}";
        // A job with no submission time gets no "sent" part at all, rather than a made-up age. The
        // span passed on is now minus the submission time, so a timestamp later than now gives Ago
        // a negative span.
        var sent = job.Submitted is { } time ? $" · sent {LastRepairRun.Ago(now - time, time)}" : "";

        // Say what's actually wrong with it, not just that it's there, so the repair's log
        // and the user's report agree about it.
        var problem = job.Flags.HasFlag(JobFlags.Error) ? " · error"
            : job.Flags.HasFlag(JobFlags.Deleting) ? " · stuck deleting"
            : job.Flags.HasFlag(JobFlags.PaperOut) ? " · out of paper"
            : job.Flags.HasFlag(JobFlags.Offline) ? " · printer offline"
            : "";

        // Each optional part carries its own leading " · ", so the parts join with no extra logic
        // and an empty one leaves nothing behind. The document name always comes first, in double
        // quotes, and the order after it never changes. At most one problem is named, taken in the
        // order error, stuck deleting, out of paper, printer offline. For example, a job named
        // Report.pdf with a blank owner and no submission time, flagged both Error and Offline,
        // reads "Report.pdf" · error.
        return $"\"{job.Document}\"{who}{sent}{problem}";
    }
}
