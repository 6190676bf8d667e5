using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using MaintenanceMachine.Core.Problems;

namespace MaintenanceMachine.Platform.Problems;

/// <summary>
/// Reads Windows' System and Application logs through the event log API, one query per <see cref="EventQuery"/>.
/// </summary>
/// <remarks>
/// <para>A query Windows refuses (a log that is missing, damaged or locked away) is counted as failed rather than
/// thrown, so the page can say that part of the month could not be read instead of showing a quiet, empty history.</para>
/// <para>Two queries can match one record (a blue screen's 1001 is filed under WER-SystemErrorReporting with "BugCheck"
/// as its event source name), so a record read twice is kept once, by its record number.</para>
/// </remarks>
public sealed class WindowsEventSource : IEventSource
{
    public EventRead Read(IReadOnlyList<EventQuery> queries, DateTimeOffset since)
    {
        var events = new List<LogEvent>();
        // Keyed by log as well as record number, because record numbers count separately in each
        // log.
        var seen = new HashSet<(LogName, long)>();
        var failed = 0;

        foreach (var query in queries)
        {
            try
            {
                // Each query gets its own reader, filtered by XPath to the provider, ids and start
                // time.
                using var reader = new EventLogReader(new EventLogQuery(query.Log.ToString(), PathType.LogName, XPath(query, since)));
                for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
                {
                    using (record)
                    {
                        // A record with no number is always kept; for one with a number, Add
                        // returns false on the repeat.
                        if (record.RecordId is not { } id || seen.Add((query.Log, id)))
                        {
                            events.Add(ToLogEvent(query.Log, record));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
            {
                // Only this query is lost; the remaining queries still run.
                failed++;
            }
        }

        // Reports how many queries ran alongside how many failed, so the caller can tell a partial
        // read.
        return new EventRead(events, queries.Count, failed);
    }

    /// <summary>The first record of the log, read oldest first: Windows overwrites the oldest entries once a log is full.</summary>
    public DateTimeOffset? OldestEntry(LogName log)
    {
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log.ToString(), PathType.LogName));
            using var first = reader.ReadEvent();
            // Null for an empty log and for a record with no time.
            return first?.TimeCreated is { } time ? new DateTimeOffset(time) : null;
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// An event's value as the analysis reads it: numbers in invariant decimal, and the unsigned ones Windows uses for
    /// error codes (HexInt32, HexInt64) as signed, so 0x80073D02 reads as -2147009790, the way <c>int.TryParse</c> takes it.
    /// </summary>
    public static string Render(object? value) => value switch
    {
        null => string.Empty,
        uint number => unchecked((int)number).ToString(CultureInfo.InvariantCulture),
        ulong number => unchecked((long)number).ToString(CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// The time is given in UTC with milliseconds and a Z, the form the log's SystemTime is
    /// compared in. Ids are joined with "or": 1001 and 1002 give (EventID=1001 or EventID=1002).
    /// </summary>
    private static string XPath(EventQuery query, DateTimeOffset since) =>
        $"*[System[Provider[@Name='{query.Provider}'] and ({string.Join(" or ", query.Ids.Select(id => $"EventID={id}"))}) " +
        $"and TimeCreated[@SystemTime>='{since.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}']]]";

    /// <summary>
    /// A missing time becomes DateTimeOffset.MinValue and a missing level becomes 0, so nothing
    /// here is null except the message.
    /// </summary>
    private static LogEvent ToLogEvent(LogName log, EventRecord record) => new(
        log,
        record.ProviderName,
        record.Id,
        record.TimeCreated is { } time ? new DateTimeOffset(time) : DateTimeOffset.MinValue,
        record.Level ?? 0,
        record.Properties.Select(p => Render(p.Value)).ToList(),
        Message(record));

    // The text Event Viewer shows; it needs the provider's message file, which an uninstalled program takes with it.
    private static string? Message(EventRecord record)
    {
        try
        {
            return record.FormatDescription();
        }
        catch (EventLogException)
        {
            return null;
        }
    }
}
