using System.Text;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// Reads what Windows' servicing logs (CBS.log) gained while a tool ran. The log is open for
/// writing the whole time, so it is read with every kind of sharing allowed.
/// </summary>
/// <remarks>
/// Windows starts a new CBS.log when the old one grows too large. A log shorter than the mark is
/// such a new file, and all of it was written since the mark, so it is read from its start.
/// A log that can't be read counts as empty: the outcomes then rest on the tool's own output.
/// </remarks>
public sealed class LogWatcher : ILogWatcher
{
    public long Mark(string path)
    {
        try
        {
            using var stream = Open(path);
            // The mark is the file's byte length at this moment.
            return stream.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A mark of 0 makes ReadSince return the whole file.
            return 0;
        }
    }

    public string ReadSince(string path, long mark)
    {
        try
        {
            using var stream = Open(path);
            // A file shorter than the mark is a new log after a rollover, so it is read from its
            // start.
            stream.Position = stream.Length < mark ? 0 : mark;
            // From a mark past the start there is no byte order mark to find, and the text is read
            // as UTF-8.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Delete sharing lets Windows rename or remove the log while it is open here.
    /// </summary>
    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
