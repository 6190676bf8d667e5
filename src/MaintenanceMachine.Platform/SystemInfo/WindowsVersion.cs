using System.Globalization;
using MaintenanceMachine.Core.SystemInfo;

namespace MaintenanceMachine.Platform.SystemInfo;

/// <summary>
/// Which Windows this is: the edition, the release ("24H2"), the build and its update revision. Read from the
/// registry alone, so it is quick enough for the home page to show at once.
/// </summary>
public sealed record WindowsVersion(string Edition, string Version, int Build, int? Revision)
{
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>This PC's Windows.</summary>
    public static WindowsVersion Read() => From(new WindowsQueries());

    /// <summary>
    /// Windows 11 still says "Windows 10" in ProductName, so the build decides which it is (22000 onward is 11).
    /// </summary>
    public static WindowsVersion From(IWindowsQueries windows)
    {
        // CurrentBuildNumber is read as a string. If it is missing, not a string or not a number,
        // the build reported by Environment.OSVersion is used instead.
        var build = int.TryParse(windows.Value(CurrentVersion, "CurrentBuildNumber") as string, CultureInfo.InvariantCulture, out var number)
            ? number
            : Environment.OSVersion.Version.Build;
        // A missing or non-string ProductName gives plain "Windows". The build check below can
        // then change nothing.
        var product = windows.Value(CurrentVersion, "ProductName") as string ?? "Windows";

        // Example: ProductName "Windows 10 Pro" with build 26100 gives "Windows 11 Pro".
        // DisplayVersion wins over ReleaseId, and neither gives an empty string. A UBR that is not
        // an int gives a null revision.
        return new WindowsVersion(
            build >= 22000 ? product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal) : product,
            (windows.Value(CurrentVersion, "DisplayVersion") ?? windows.Value(CurrentVersion, "ReleaseId")) as string ?? string.Empty,
            build,
            windows.Value(CurrentVersion, "UBR") as int?);
    }

    /// <summary>The line the home page and a feedback message show: "Windows 11 Pro 24H2 (build 26100.2605)".</summary>
    public override string ToString() => SystemText.Windows(new WindowsInfo(Edition, Version, Build, Revision, null, null, null));
}
