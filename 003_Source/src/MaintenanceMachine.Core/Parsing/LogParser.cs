using System.Text.Json;
using System.Text.RegularExpressions;
using MaintenanceMachine.Core.Config;

namespace MaintenanceMachine.Core.Parsing;

public partial class LogParser
{
    private static readonly string LogsDirectory = SettingsManager.Instance.GetLogRoot();

    private const int MaxTailBytes2Mb = 1024 * 1024 * 2;

    [GeneratedRegex(@"DWLD: Downloading update \((\d+) of (\d+) bytes\)")]
    private static partial Regex DownloadRegex();

    public record ProgressData(
        double Percentage,
        double SpeedMBps,
        double CurrentMb,
        double TotalMb,
        double MinutesLeft,
        string StepName);

    public ProgressData GetCurrentProgress(string step)
    {
        var empty = new ProgressData(0, 0, 0, 0, 0, step);
        var path = Path.Combine(LogsDirectory, "log.txt");

        try
        {
            if (!File.Exists(path))
                return empty with { StepName = "Standby (No Log)" };

            var matches = GetMatches(path, DownloadRegex());

            if (matches.Count < 3)
                return empty with { StepName = $"{step} (Init...)" };

            var recentMatches = matches.TakeLast(20).ToList();

            if (recentMatches.Count < 3)
                return empty with { StepName = $"{step} (Init...)" };

            var dataPoints = new List<(double Seconds, long CurrentBytes, long TotalBytes)>();

            foreach (var match in recentMatches)
            {
                if (match.Length < 3) continue;

                var ts = DateTime.Parse(
                    match.Groups[0].Value,
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();

                var current = long.Parse(match.Groups[1].Value);
                var total = long.Parse(match.Groups[2].Value);

                if (current == 0) continue;

                dataPoints.Add((ts.TimeOfDay.TotalSeconds, current, total));
            }

            if (dataPoints.Count < 3)
                return empty with { StepName = $"{step} (Init...)" };

            var bestSpeed = 2.0;
            var useFallback = true;

            for (var i = dataPoints.Count - 1; i > 0; i--)
            {
                for (var j = i - 1; j >= 0; j--)
                {
                    var diffSec = dataPoints[i].Seconds - dataPoints[j].Seconds;

                    if (diffSec <= 0) continue;

                    var diffBytes = dataPoints[i].CurrentBytes - dataPoints[j].CurrentBytes;
                    var speed = diffBytes / 1024.0 / 1024.0 / diffSec;

                    if (speed <= 0.2) continue;

                    bestSpeed = speed;
                    useFallback = false;
                    break;
                }

                if (!useFallback) break;
            }

            var last = dataPoints[^1];

            var currentMb = last.CurrentBytes / 1024.0 / 1024.0;
            var totalMb = last.TotalBytes / 1024.0 / 1024.0;
            var percentage = Math.Min(100, Math.Round(last.CurrentBytes * 100.0 / last.TotalBytes, 2));
            double minutesLeft = 0;

            if (bestSpeed > 0.2)
                minutesLeft = Math.Round((totalMb - currentMb) / bestSpeed / 60);

            if (useFallback)
                return empty with { Percentage = percentage, CurrentMb = currentMb, TotalMb = totalMb };

            return new ProgressData(percentage, bestSpeed, currentMb, totalMb, Math.Max(0, minutesLeft), step);
        }
        catch
        {
            return empty;
        }
    }

    public double GetSelfUpdateProgress(string currentStep)
    {
        var path = Path.Combine(LogsDirectory, "log.txt");

        try
        {
            if (!File.Exists(path)) return 0;

            var matches = GetMatches(path, SelfUpdateProgressRegex());

            if (matches.Count <= 0) return 0;

            var last = matches[^1];
            var val = double.Parse(
                last.Groups[1].Value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture);

            val = Math.Min(100, val);

            return currentStep.Contains("Stage 2", StringComparison.OrdinalIgnoreCase)
                ? Math.Round(50 + val * 0.5)
                : Math.Clamp(Math.Round(val), 0, 50);
        }
        catch
        {
            return 0;
        }
    }

    [GeneratedRegex(@"Total Detected Corruption:\s*(\d+)")]
    private partial Regex DetectedRegex();

    [GeneratedRegex(@"Total Repaired Corruption:\s*(\d+)")]
    private partial Regex RepairedRegex();

    public int GetCbsCount(bool detected)
    {
        var path = Path.Combine(LogsDirectory, "cbs.log");

        if (!File.Exists(path)) return -1;

        try
        {
            var matches = GetMatches(path, detected ? DetectedRegex() : RepairedRegex());

            return matches.Count == 0 ? -1 : int.Parse(matches[^1].Groups[1].Value);
        }
        catch
        {
            return -1;
        }
    }

    [GeneratedRegex(@"\x1B(\[[0-9;?]*[ -/]*[@-~]|\][^\x07]*\x07|[()][A-Z0-9]|[=>])")]
    private partial Regex AnsiRegex();

    [GeneratedRegex(@"(\d{1,3})\s*%")]
    private partial Regex PercentRegex();

    public string? GetDismError()
    {
        var path = Path.Combine(LogsDirectory, "log.txt");

        if (!File.Exists(path)) return null;

        try
        {
            var matches = GetMatches(path, PercentRegex());

            if (matches.Count <= 0) return null;

            var last = matches[^1];

            var text = AnsiRegex().Replace(last.Value, string.Empty).Trim();

            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    [GeneratedRegex(@"^[\p{L}\p{M}]+\s?([1-3])\s?:")]
    private static partial Regex DismPhaseRegex();

    [GeneratedRegex(@"(\S+) (?:from|by) ")]
    private static partial Regex DismPhaseAppEffectRegex();

    public record SfcStatusData(
        string? Phase,
        double PercentComplete,
        string? Info);

    public SfcStatusData GetSfcStatus(bool offline, int count = 1)
    {
        var path = Path.Combine(LogsDirectory, "cbs.log");
        var empty = new SfcStatusData(null, 0, null);

        if (!File.Exists(path)) return empty;

        try
        {
            var phase = offline ? "Stage 2" : "Stage 3";

            var matches = GetMatches(path, StageRegex());
            var matches2 = GetMatches(path, SfcPercentRegex());
            var matches3 = GetMatches(path, DismPhaseRegex());
            var matches4 = GetMatches(path, DismPhaseAppEffectRegex());

            var percentComplete = 0.0;

            if (matches2.Count != 0)
            {
                var last = matches2[^1];

                percentComplete = double.Parse(
                    last.Groups[1].Value,
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture);

                phase = matches.Count == 0 ? null : matches.Last().Value;
            }

            if (percentComplete != 0 && phase != null)
                return new SfcStatusData(phase, percentComplete, null);

            if (matches3.Count == 0 || matches4.Count == 0)
            {
                return string.IsNullOrWhiteSpace(phase)
                    ? empty
                    : new SfcStatusData(phase, percentComplete, null);
            }

            var last2 = matches3[^1].Groups[1].Value.Trim();
            var last3 = matches4.Count == 0 ? null : matches4.Last().Groups[1].Value.Trim();

            var phaseText = $"{LangManager.S("main.runningCheckTool.sfc.stage")} {last2}";
            var info = $"{LangManager.S("main.runningCheckTool.sfc.step")} {last3}";

            return new SfcStatusData(phaseText, percentComplete, info);
        }
        catch
        {
            return empty;
        }
    }

    [GeneratedRegex(@"^Stage (\d+):", RegexOptions.IgnoreCase)]
    private partial Regex StageRegex();

    [GeneratedRegex(@"Stage:\s*(\d{1,3})%", RegexOptions.IgnoreCase)]
    private partial Regex SfcPercentRegex();

    [GeneratedRegex(@"UPDATEUI: slstProgress = (\d+)", RegexOptions.IgnoreCase)]
    private partial Regex SelfUpdateProgressRegex();

    [GeneratedRegex(@"from\s+(?<path>[A-Za-z]:[^ \r\n]+|\\\\[^ \r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private partial Regex InstallFromPathRegex();

    /// <summary>
    /// Extracts the first MSU/CAB "source" path referenced in log.txt.
    /// Matches "from [A-Z]:..." or "from \\..." , then takes
    /// the suffix after the last ':' or '\' so "C:\updates\KB.msu" -> "KB.msu",
    /// "\\server\share\KB.msu" -> "KB.msu".
    /// </summary>
    public string? GetInstallSourcePath()
    {
        var path = Path.Combine(LogsDirectory, "log.txt");

        if (!File.Exists(path)) return null;

        try
        {
            var match = InstallFromPathRegex().Match(File.ReadAllText(path));

            if (!match.Success) return null;

            var raw = match.Groups["path"].Value;
            var colon = raw.LastIndexOf(':');
            var slash = raw.LastIndexOf('\\');
            var cut = Math.Max(colon, slash);

            return cut >= 0 ? raw[(cut + 1)..].Trim() : raw.Trim();
        }
        catch
        {
            return null;
        }
    }

    public record DesignerLogData(
        string? AppVersion,
        string? RuntimeVersion,
        string OsBuild,
        string WinGetVersion,
        string PackageManager);

    [GeneratedRegex(@"OS Build:\s*(?<version>.*?)(\r\n|\n|\z)", RegexOptions.IgnoreCase)]
    private static partial Regex DesignerOsBuildRegex();

    [GeneratedRegex(@"WinGet Version:\s*(?<version>.*?)(\r\n|\n|\z)", RegexOptions.IgnoreCase)]
    private static partial Regex DesignerWingetVersionRegex();

    [GeneratedRegex(@"App Version:\s*(?<version>.*?)(\r\n|\n|\z)", RegexOptions.IgnoreCase)]
    private static partial Regex DesignerAppVersionRegex();

    [GeneratedRegex(@"Runtime Version:\s*(?<version>.*?)(\r\n|\n|\z)", RegexOptions.IgnoreCase)]
    private static partial Regex DesignerRuntimeVersionRegex();

    public DesignerLogData ReadDesignerLogOptimized()
    {
        var logPath = SettingsManager.Instance.GetLogFilePath();
        const string unknown = "Unknown";

        try
        {
            using var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            if (fs.Length == 0)
                return new DesignerLogData(null, null, unknown, unknown, unknown);

            var offset = Math.Max(0, fs.Length - MaxTailBytes2Mb);
            fs.Seek(offset, SeekOrigin.Begin);

            using var sr = new StreamReader(fs);
            var text = sr.ReadToEnd();

            var osBuildMatch = DesignerOsBuildRegex().Match(text);
            var osBuild = osBuildMatch.Success ? GetLast(osBuildMatch) : unknown;

            var wingetMatch = DesignerWingetVersionRegex().Match(text);
            var winget = wingetMatch.Success ? GetLast(wingetMatch) : unknown;

            var appVersionMatches = DesignerAppVersionRegex().Matches(text);
            var appVersion = appVersionMatches.Count == 0 ? null : GetLast(appVersionMatches.Last());

            var runtimeVersionMatches = DesignerRuntimeVersionRegex().Matches(text);
            var runtimeVersion = runtimeVersionMatches.Count == 0 ? null : GetLast(runtimeVersionMatches.Last());

            string pm;

            if (SystemUtils.IsOsBuild(19041))
                pm = $"PackageManagement {unknown}";
            else if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
                pm = $"WinGet {winget}";
            else
                pm = $"Chocolatey {ResolvePackageVersionFromPath()}";

            return new DesignerLogData(appVersion, runtimeVersion, osBuild, winget, pm);
        }
        catch
        {
            return new DesignerLogData(MaintenanceMachine.Core.Native.Native.AppVersion, null, unknown, unknown,
                $"WinGet {unknown}");
        }
    }

    private record LogInitData(string[] Lines, Dictionary<string, string> CurrentUsers);

    private static LogInitData ReadLogInit()
    {
        var path = Path.Combine(LogsDirectory, "init.json");
        var lines = File.ReadAllLines(path);
        var json = File.ReadAllText(path);
        var users = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? [];

        return new LogInitData(lines, users);
    }
}
