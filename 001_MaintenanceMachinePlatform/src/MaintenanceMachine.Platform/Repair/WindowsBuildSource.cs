using MaintenanceMachine.Core.Repair;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// The Windows build and its update revision (UBR), as Windows records them. DISM's outcome
/// compares damaged parts with them to tell old, superseded copies from the ones Windows runs.
/// </summary>
public sealed class WindowsBuildSource : IWindowsBuildSource
{
    public WindowsBuild Current()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var build = int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var number)
            ? number
            : Environment.OSVersion.Version.Build;

        // Without the revision nothing counts as old, so no damage is waved off as old copies.
        return new WindowsBuild(build, key?.GetValue("UBR") is int ubr ? ubr : 0);
    }
}
