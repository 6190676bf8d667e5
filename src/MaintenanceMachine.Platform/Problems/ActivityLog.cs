using System.Text.Json;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Platform.Storage;

namespace MaintenanceMachine.Platform.Problems;

/// <summary>
/// What the program did, one JSON line per entry in <c>activity.jsonl</c> beside the other stores,
/// for Problem history's timeline and its "did my fix help?".
/// </summary>
/// <remarks>
/// <para>Appending a line never rewrites what is there, and one lock serves every instance, so
/// tools finishing at the same moment can't lose each other's entries.</para>
/// <para>Recording is a side note to a repair that has already happened: a log that can't be written
/// must not turn that repair into an error, so <see cref="Record"/> never throws.</para>
/// <para>Each entry is also written to Windows' Application log under <see cref="ProblemAnalysis.OwnSource"/>, the kind as
/// its event id, so it shows in Event Viewer as Problem history's explanation promises. Creating that source takes an
/// elevated run once; until then only the file keeps the entry.</para>
/// <para>A line that doesn't read (a torn write) is skipped rather than hiding the rest.</para>
/// </remarks>
public sealed class ActivityLog : IActivityLog
{
    /// <summary>
    /// Static, so every instance shares it. It serialises writers within this process only.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <summary>The log file.</summary>
    public static string FilePath => Path.Combine(JsonStore<ActivityEntry>.Folder, "activity.jsonl");

    public void Record(ActivityKind kind, string summary)
    {
        try
        {
            // Serialised outside the lock, so the lock is held only for the file I/O.
            var line = JsonSerializer.Serialize(new ActivityEntry(DateTimeOffset.Now, kind, summary));
            lock (Gate)
            {
                // Recreated on each write in case the folder was removed since the last one.
                Directory.CreateDirectory(JsonStore<ActivityEntry>.Folder);
                // The trailing newline means the next append always starts a line of its own.
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }

            // The EventLog class works only on Windows.
            if (OperatingSystem.IsWindows())
            {
                // The file is written first, so if the source is missing this throws and the line
                // on disk is still kept.
                System.Diagnostics.EventLog.WriteEntry(ProblemAnalysis.OwnSource, summary, System.Diagnostics.EventLogEntryType.Information, (int)kind);
            }
        }
        catch (Exception)
        {
            // See the remarks: the entry is lost, the caller carries on.
        }
    }

    public IReadOnlyList<ActivityEntry> Read(DateTimeOffset since)
    {
        string[] lines;
        lock (Gate)
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }

            // Read under the same lock, so an append from this process is never seen half-written.
            lines = File.ReadAllLines(FilePath);
        }

        var entries = new List<ActivityEntry>();
        foreach (var line in lines)
        {
            try
            {
                // A line holding JSON null yields no entry and is skipped; an empty line throws
                // and is skipped.
                if (JsonSerializer.Deserialize<ActivityEntry>(line) is { } entry && entry.Time >= since)
                {
                    entries.Add(entry);
                }
            }
            catch (JsonException)
            {
                // See the remarks: a torn line.
            }
        }

        return entries;
    }
}
