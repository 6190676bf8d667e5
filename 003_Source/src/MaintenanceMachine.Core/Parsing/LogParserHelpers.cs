using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MaintenanceMachine.Core.Config;

namespace MaintenanceMachine.Core.Parsing;

public partial class LogParser : IDisposable
{
    [LibraryImport("kernel32.dll", SetLastError = true, EntryPoint = "IsWow64Process")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWow64ProcessNTV(
        nint hProcess,
        [MarshalAs(UnmanagedType.Bool)] out bool lpSystemInfo);

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    public static string ReadTib(string f, string d)
    {
        var path = $"{SettingsManager.Instance.GetProjectDraftPath()}\\{f}";
        var result = d;

        if (!File.Exists(path)) return result;

        using var sr = new StreamReader(path);

        while (sr.ReadLine() is { } ln)
        {
            var sl = ln.Split(' ');

            if (sl[0] == "CONFIG" && sl.Length > 2)
                result = sl[2].ToUpper();
        }

        return result;
    }

    public static bool IsWow64()
    {
        if (Environment.OSVersion.Version.Major < 6) return false;

        try
        {
            return IsWow64ProcessNTV(-1, out var lpSystemInfo) && lpSystemInfo;
        }
        catch
        {
            return false;
        }
    }

    // Avoid regex for simple literal search
    public static string[]? SearchAll(string[] lines, string searchTerm, bool caseSensitive = false)
    {
        if (string.IsNullOrEmpty(searchTerm))
            return null;

        var lastMatch = new List<string>(50);

        if (caseSensitive)
        {
            var span = searchTerm.AsSpan();
            foreach (var line in lines)
                if (line.AsSpan().Contains(span, StringComparison.Ordinal))
                {
                    lastMatch.Add(line);
                    if (lastMatch.Count >= 50) break;
                }
        }
        else
        {
            foreach (var line in lines)
                if (line.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                {
                    lastMatch.Add(line);
                    if (lastMatch.Count >= 50) break;
                }
        }

        return lastMatch.Count > 0 ? [.. lastMatch] : null;
    }

    private static MatchCollection GetMatches(string path, Regex r)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var offset = Math.Max(0, fs.Length - MaxTailBytes2Mb);

        fs.Seek(offset, SeekOrigin.Begin);

        using var sr = new StreamReader(fs);

        return r.Matches(sr.ReadToEnd());
    }

    private static string GetLast(Match mt)
    {
        return mt.Groups[^1].Value.Trim();
    }

    private static string ResolvePackageVersionFromPath(
        string relativeBaseDir = @"..\resources\ThirdPartySoftware\Choco\libs",
        string pkgPrefix = "chocolatey",
        string nuspecPath = @"tools\chocolateyInstall\helpers\chocolateysetup.psm1")
    {
        var baseDir = Path.GetFullPath(relativeBaseDir);

        if (!Directory.Exists(baseDir))
            throw new DirectoryNotFoundException($"Base directory not found: {baseDir}");

        var chocolateyDir = Directory.EnumerateDirectories(baseDir)
            .Where(d => Path.GetFileName(d)
                .StartsWith(pkgPrefix, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(d))
            .FirstOrDefault();

        if (chocolateyDir == null)
            return "UNKNOWN";

        var choco = Path.Combine(chocolateyDir, nuspecPath).Normalize();

        using var sr = new StreamReader(choco);

        while (sr.ReadLine() is { } ln)
        {
            var i = ln.IndexOf('\'');

            if (i <= 0) continue;

            var exeName = ln.Contains("$env:ChocolateyInstall", StringComparison.OrdinalIgnoreCase)
                ? ln.Replace("$env:ChocolateyInstall", AppDomain.CurrentDomain.BaseDirectory, StringComparison.OrdinalIgnoreCase)[(i + 1)..^4]
                : ln[(i + 1)..^4];

            if (!File.Exists(exeName))
                return "UNKNOWN";

            var info = FileVersionInfo.GetVersionInfo(exeName);

            return info.FileVersion ?? info.ProductVersion ?? "UNKNOWN";
        }

        return "UNKNOWN";
    }
}
