namespace MaintenanceMachine.Core.Cleanup;

/// <summary>
/// Path rules shared by the scan and the clean.
/// </summary>
public static class CleanupPaths
{
    /// <summary>Makes <paramref name="path"/> a clean, OS-separator full path with no trailing separator.</summary>
    public static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>True when <paramref name="path"/> is strictly under <paramref name="root"/>; the root itself is not.</summary>
    public static bool IsInside(string path, string root)
    {
        var normalizedRoot = Normalize(root);
        var rootPrefix = Path.EndsInDirectorySeparator(normalizedRoot) ? normalizedRoot : normalizedRoot + Path.DirectorySeparatorChar;
        var normalized = Normalize(path);
        return normalized.Length > rootPrefix.Length && normalized.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase);
    }
}
