namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// What the program did, and when - the other half of the timeline.
/// </summary>
/// <remarks>
/// <para>
/// Windows keeps the problems; it says nothing when a repair ran or cleanup freed
/// two gigabytes. The timeline is the only place that is recorded.
/// </para>
/// </remarks>
public interface IActivityLog
{
    /// <summary>
    /// Notes something the program did.
    /// </summary>
    /// <param name="kind">What kind of thing it was.</param>
    /// <param name="summary">What it did, in words.</param>
    void Record(ActivityKind kind, string summary);

    /// <summary>
    /// The entries recorded since the given time.
    /// </summary>
    IReadOnlyList<ActivityEntry> Read(DateTimeOffset since);
}
