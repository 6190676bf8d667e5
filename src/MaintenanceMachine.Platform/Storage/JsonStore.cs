using System.Text.Json;
using MaintenanceMachine.Core.Network;

namespace MaintenanceMachine.Platform.Storage;

/// <summary>
/// Keeps one value as a JSON file in the app's own folder under Local AppData. Every store of the
/// Load/Save/Clear shape is this class: an area's store interface is met by a one-line subclass,
/// so all of them read, write and fail the same way.
/// </summary>
/// <remarks>
/// A write goes to a temporary file that then replaces the old one, so a crash mid-write leaves the
/// previous value rather than half a file. A file that no longer reads as <typeparamref name="T"/>
/// counts as nothing stored.
/// </remarks>
public class JsonStore<T> : IStateStore<T>
    where T : class
{
    /// <summary>Where the app keeps its files: <c>%LOCALAPPDATA%\Maintenance Machine</c>.</summary>
    public static string Folder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Maintenance Machine");

    /// <summary>
    /// The lock covers this instance only. Another instance on the same file, or another process,
    /// isn't held back by it.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="fileName">The file's name inside <see cref="Folder"/>.</param>
    public JsonStore(string fileName) => Path = System.IO.Path.Combine(Folder, fileName);

    /// <summary>The file the value lives in.</summary>
    public string Path { get; }

    public T? Load()
    {
        lock (_gate)
        {
            try
            {
                // A missing file gives null, and so does a file holding JSON null.
                return File.Exists(Path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(Path)) : null;
            }
            catch (JsonException)
            {
                // Only unreadable JSON counts as nothing stored; file errors such as a locked file
                // reach the caller.
                return null;
            }
        }
    }

    public void Save(T value)
    {
        lock (_gate)
        {
            // The folder is created on the first save; Load needs no folder, since a missing file
            // already reads as null.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The temporary file sits beside the target in the same folder, so the move below is a
            // rename on one volume.
            var temp = Path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value));
            File.Move(temp, Path, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(Path))
            {
                // Clearing a store that holds nothing does nothing.
                File.Delete(Path);
            }
        }
    }
}
