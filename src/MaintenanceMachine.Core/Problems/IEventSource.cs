namespace MaintenanceMachine.Core.Problems;

/// <summary>
/// Reads the problems Windows has recorded in its logs.
/// </summary>
public interface IEventSource
{
    /// <summary>
    /// The events matching the queries, since the given time.
    /// </summary>
    EventRead Read(IReadOnlyList<EventQuery> queries, DateTimeOffset since);

    /// <summary>
    /// When the oldest entry still in a log was written, or null if that cannot
    /// be told.
    /// </summary>
    DateTimeOffset? OldestEntry(LogName log);
}

/// <summary>
/// Which log a problem was found in - where Windows keeps it.
/// </summary>
public enum LogName
{
    /// <summary>Windows' own record of the computer turning on and off, and of
    /// what its drivers and core services did.</summary>
    System,

    /// <summary>
    /// Applications.
    /// </summary>
    Application
}
