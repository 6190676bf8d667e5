/*
 * Turns a repair tool or a repair step into its "How it works" text: the tool overload maps each
 * tool to the step kind it runs and hands that to the step-kind overload, which holds all the
 * wording. Every list returned has the same three headings in the same order, so tool cards and
 * step rows lay out alike.
 */
namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// The "How it works" text under each tool card and each step row, in the same three parts
/// everywhere: what the tool does, whether it is safe, and how long it takes.
/// </summary>
public static class RepairExplainer
{
    /// <summary>A tool card explains the step that tool runs.</summary>
    public static IReadOnlyList<ExplanationSection> For(RepairTool tool) => For(tool switch
    {
        RepairTool.Chkdsk => RepairStepKind.Chkdsk,
        RepairTool.Dism => RepairStepKind.Dism,
        _ => RepairStepKind.Sfc,
    });

    /// <summary>
    /// The discard arm answers for SFC and for every kind without an arm of its own, so any tool
    /// other than CHKDSK or DISM also gets SFC's three sections. The restore point text is reached
    /// only from a step kind, since no tool maps to it.
    /// </summary>
    public static IReadOnlyList<ExplanationSection> For(RepairStepKind kind) => kind switch
    {
        RepairStepKind.RestorePoint =>
        [
            new("What it does", "Asks Windows to save a restore point: a snapshot of its system files and settings from before the repair."),
            new("Is it safe?", "Yes. Your files aren't touched. If a repair causes trouble, System Restore can take Windows back to this point."),
            new("How long", "Usually under a minute. Windows makes at most one a day, so a recent one is used when there is one."),
        ],
        RepairStepKind.Chkdsk =>
        [
            new("What it does", "CHKDSK checks the drive's file system, the index that says where every file is kept, for errors."),
            new("Is it safe?", "Yes. It only reads while Windows runs. Anything it finds is fixed at the next restart, and only when you choose to."),
            new("How long", "A few minutes on most drives; longer on a large, full hard disk."),
        ],
        RepairStepKind.Dism =>
        [
            new("What it does", "DISM checks Windows' store of known-good system files, and when repairing, replaces damaged parts with fresh copies from Windows Update."),
            new("Is it safe?", "Yes. It only replaces Windows' own files with Microsoft's originals. Your files, apps and settings stay as they are."),
            new("How long", "5 to 20 minutes, sometimes more. It can sit at 20% or 62.3% for a while; that is normal."),
        ],
        _ =>
        [
            new("What it does", "SFC (System File Checker) checks every protected Windows system file and, when repairing, replaces damaged ones with good copies from the store DISM looks after."),
            new("Is it safe?", "Yes. It only restores Windows' own files. Your files, apps and settings stay as they are."),
            new("How long", "Usually 5 to 15 minutes."),
        ],
    };
}
