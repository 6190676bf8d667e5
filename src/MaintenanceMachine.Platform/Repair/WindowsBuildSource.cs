using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.SystemInfo;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// The Windows build and its update revision (UBR), as Windows records them. DISM's outcome
/// compares damaged parts with them to tell old, superseded copies from the ones Windows runs.
/// </summary>
public sealed class WindowsBuildSource : IWindowsBuildSource
{
    /// <summary>
    /// Read afresh on each call; nothing is cached here, so callers get whatever WindowsVersion
    /// reports at that moment.
    /// </summary>
    public WindowsBuild Current()
    {
        var windows = WindowsVersion.Read();

        // Without the revision nothing counts as old, so no damage is waved off as old copies.
        return new WindowsBuild(windows.Build, windows.Revision ?? 0);
    }
}
