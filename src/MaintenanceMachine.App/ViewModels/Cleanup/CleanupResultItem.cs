/*
 * Turns one category's clean result into a results-list row: the category name, a one-line
 * outcome, and the unremoved items grouped by reason, commonest reason first.
 */
using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Core.Formatting;
using MaintenanceMachine.Core.Results;
using System.Collections.Generic;
using System.Linq;

namespace MaintenanceMachine.App.ViewModels.Cleanup;

/// <summary>
/// One row of the results list: what was removed, and what, if anything, was not.
/// </summary>
public sealed class CleanupResultItem
{
    public CleanupResultItem(CategoryCleanResult result)
    {
        var report = result.Report;

        Name = result.Category.Name;
        // A cancelled run that removed nothing says so; once anything succeeded, cancellation is
        // not mentioned. With zero successes, an empty item list reads "Nothing to clean".
        Outcome = report.WasCancelled && report.SucceededCount == 0
            ? "Not cleaned — cancelled"
            : report.SucceededCount == 0
                ? report.Items.Count == 0 ? "Nothing to clean" : "Nothing removed"
                : "Removed " + ByteSize.Format(report.SucceededBytes);
        // For example, three items failing with reason A and one with reason B give "3 files not
        // removed: A", then "1 file not removed: B".
        Reasons = report.Items
            .Where(i => i.Outcome != ItemOutcome.Succeeded)
            .GroupBy(i => i.Reason)
            .OrderByDescending(g => g.Count())
            .Select(g => (g.Count() == 1 ? "1 file" : $"{g.Count():N0} files") + " not removed: " + g.Key)
            .ToList();
    }

    public string Name { get; }
    public string Outcome { get; }
    public IReadOnlyList<string> Reasons { get; }
    public bool HasReasons => Reasons.Count > 0;
}
