namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>
/// What the check found in one area: the verdict, the rows behind it, what can be done about it, and what only
/// the person can do. Every list is empty rather than null, because the runner and the page go through them all.
/// </summary>
/// <param name="Area">Which area this is about.</param>
/// <param name="Status">The area's overall verdict.</param>
/// <param name="Headline">One plain sentence that sums the area up.</param>
/// <param name="Items">The rows that make up the verdict: one per drive, printer, network check and so on.</param>
/// <param name="Fixes">What the program offers to do about it.</param>
/// <param name="Advice">What the person has to do themselves, because no software can.</param>
public sealed record AreaResult(
    HealthArea Area,
    AreaStatus Status,
    string Headline,
    IReadOnlyList<AreaItem> Items,
    IReadOnlyList<HealthFix> Fixes,
    IReadOnlyList<string> Advice)
{
    /// <summary>
    /// An area that failed or ran out of time. It says so, rather than passing for one where nothing was found.
    /// </summary>
    /// <param name="area">The area that couldn't be checked.</param>
    /// <param name="reason">Why, as the end of a sentence: "it took too long to answer."</param>
    public static AreaResult CouldNotCheck(HealthArea area, string reason)
        => new(area, AreaStatus.CouldNotCheck, "Couldn't check: " + reason, [], [], []);
}
