using MaintenanceMachine.Core.Cleanup;
using MaintenanceMachine.Platform.Storage;

namespace MaintenanceMachine.Platform.Cleanup;

/// <summary>
/// The files Windows refused to delete, kept in <c>cleanup-history.json</c> beside the app's other files, so the
/// next scan says so up front instead of offering them again. A file counts only while it is unchanged.
/// </summary>
/// <remarks>
/// The Cleanup page and Check my PC use it at once and off the UI thread, so every member takes the same lock.
/// </remarks>
public sealed class CleanupHistory : ICleanupHistory
{
    private readonly JsonStore<Dictionary<string, Refusal>> _store = new("cleanup-history.json");
    private readonly Dictionary<string, Refusal> _refused;
    private readonly Lock _gate = new();

    public CleanupHistory()
    {
        try
        {
            // Keys ignore case, as Windows paths do, so one file under two spellings is one entry.
            // A null load starts empty.
            _refused = new(_store.Load() ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A history that cannot be read costs no more than one wasted attempt per file.
            _refused = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public bool WasRefused(string path, long length, DateTime lastWriteTimeUtc)
    {
        lock (_gate)
        {
            // Record equality requires both the length and the write time to match.
            return _refused.TryGetValue(path, out var refusal) && refusal == new Refusal(length, lastWriteTimeUtc);
        }
    }

    public void RecordRefused(string path, long length, DateTime lastWriteTimeUtc)
    {
        lock (_gate)
        {
            _refused[path] = new Refusal(length, lastWriteTimeUtc);
        }
    }

    /// <summary>Writes the history, leaving out the files that have gone or changed since, so it never grows stale.</summary>
    public void Save()
    {
        lock (_gate)
        {
            // The entries are copied first, since removing from a dictionary while enumerating it
            // throws.
            foreach (var (path, refusal) in _refused.ToList())
            {
                var file = new FileInfo(path);
                if (!file.Exists || new Refusal(file.Length, file.LastWriteTimeUtc) != refusal)
                {
                    _refused.Remove(path);
                }
            }

            // The history is written under the lock, so a refusal recorded meanwhile waits for the
            // next save.
            _store.Save(_refused);
        }
    }

    /// <summary>The file as it was when Windows refused it.</summary>
    internal sealed record Refusal(long Length, DateTime LastWriteTimeUtc);
}
