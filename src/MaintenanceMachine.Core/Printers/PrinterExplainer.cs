/*
 * Gives, for each printer check and each printer fix, a short list of titled plain-language
 * sections for display. Both For overloads switch on the enum value. Any value not named in a
 * switch falls through to its last arm.
 */
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Printers;

public static class PrinterExplainer
{
    /// <summary>
    /// The discard arm holds the queue explanation, so Queue and any other check value not listed
    /// above get it.
    /// </summary>
    public static IReadOnlyList<ExplanationSection> For(PrinterCheck check) => check switch
    {
        PrinterCheck.Spooler =>
        [
            new("What it checks", "The Print Spooler is the part of Windows that holds documents and hands them to your printers one at a time."),
            new("If it fails", "When it isn't running, nothing prints at all. Starting it again usually fixes that straight away.")
        ],
        PrinterCheck.Printer =>
        [
            new("What it checks", "What the printer has told Windows about itself: ready, paused, offline, out of paper, jammed, and so on."),
            new("Good to know", "Network printers don't always update Windows, so it can say \"ready\" while the printer is switched off. The next check makes sure.")
        ],
        PrinterCheck.Reachable =>
        [
            new("What it checks", "For network and Wi-Fi printers: whether the printer actually answers at its network address."),
            new("If it fails", "The printer is off, asleep, off the Wi-Fi, or got a new address (common after a new router). That needs sorting at the printer.")
        ],
        _ =>
        [
            new("What it checks", "The documents waiting to print, and whether any is stuck."),
            new("Why it matters", "Printers handle one document at a time. If one gets stuck, everything behind it waits forever.")
        ]
    };

    /// <summary>
    /// The discard arm describes the deep clean of the print queue folder; any fix value not listed
    /// above also gets that text.
    /// </summary>
    public static IReadOnlyList<ExplanationSection> For(PrinterFix fix) => fix switch
    {
        PrinterFix.StartSpooler =>
        [
            new("What it does", "Starts the Print Spooler, the part of Windows that sends documents to printers."),
            new("Is it safe?", "Yes. It's the same as starting it in Windows' Services list.")
        ],
        PrinterFix.Resume =>
        [
            new("What it does", "Un-pauses the printer, so waiting documents start printing."),
            new("Is it safe?", "Yes.")
        ],
        PrinterFix.RemoveStuckJobs =>
        [
            new("What it does", "Removes only the documents that are stuck (in an error state, or waiting more than 10 minutes without printing)."),
            new("What about my other documents?", "They stay in the queue. If you want them gone too, Maintenance Machine lists them and asks first.")
        ],
        PrinterFix.RestartSpooler =>
        [
            new("What it does", "Stops and starts the Print Spooler, which clears up most \"printer won't respond\" problems."),
            new("Is it safe?", "Yes. Printing pauses for a few seconds. The spooler is always started again, even if something goes wrong.")
        ],
        _ =>
        [
            new("What it does", "Stops the Print Spooler, deletes everything waiting in Windows' print queue folder (C:\\Windows\\System32\\spool\\PRINTERS), then starts the spooler again."),
            new("When to use it", "When a stuck document won't go away any other way."),
            new("Good to know", "It removes every waiting document on every printer, so you may need to print some things again. The spooler is always started again afterwards.")
        ]
    };
}
