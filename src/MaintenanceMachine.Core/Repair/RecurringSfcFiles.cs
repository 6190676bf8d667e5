namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Files SFC couldn't repair, kept across runs of the tool.
///
/// When a run carries SFC's own file list, its findings replace what was
/// known; otherwise they are added to it.
/// </summary>
public static class RecurringSfcFiles
{
    /// <summary>
    /// A non-null SfcFiles means the run named every file, so its findings replace the known list,
    /// even when they are empty. Otherwise the reported files are added to the known ones, with
    /// known files first. Matching ignores case.
    /// </summary>
    public static IReadOnlyList<string> After(IReadOnlyList<string> known, StepOutcome outcome)
    {
        var reported = outcome.RecurringFiles ?? [];
        if (outcome.SfcFiles is not null)
            return reported.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return known.Union(reported, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
