using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using MaintenanceMachine.Core.DriveHealth;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Restart;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// Looks at the PC before a repair: a restart Windows is waiting for, free space and the health of
/// the Windows drive, mains power, a network connection and System Restore. Whatever can't be read
/// is left null, and the check says nothing about it.
/// </summary>
/// <param name="drives">Drive health's scanner when that area is there; the Windows drive's verdict
/// is read from it.</param>
public sealed partial class WindowsRepairEnvironment(RestartState restart, DriveHealthScanner? drives = null) : IRepairEnvironment
{
    /// <summary>
    /// Each reading fails on its own to null, so one unreadable part never hides the others.
    /// PendingReasons handles its own registry errors.
    /// </summary>
    public RepairEnvironment Check() => new(
        restart.PendingReasons(),
        FreeBytes(),
        OnBattery(),
        HasNetwork(),
        SystemDriveVerdict(),
        SystemRestoreSetting.IsOn());

    private static long? FreeBytes()
    {
        try
        {
            // AvailableFreeSpace is the space this user can use, so disk quotas are counted.
            return new DriveInfo(RepairPlanner.SystemVolume).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool? OnBattery()
    {
        // If the call fails, the power state is left unknown rather than treated as mains.
        if (!GetSystemPowerStatus(out var status))
        {
            return null;
        }

        // Windows reports 0 for battery, 1 for mains and 255 when it can't tell. Any value other
        // than 0 or 1 gives null.
        return status.AcLineStatus switch
        {
            0 => true,
            1 => false,
            _ => null,
        };
    }

    /// <summary>
    /// A connection that is up and has a way out (a gateway). No such connection means DISM can't
    /// reach Windows Update.
    /// </summary>
    private static bool? HasNetwork()
    {
        try
        {
            // Loopback and tunnel adapters can be up without any real route out, so they never
            // count. A PC with only those reports false.
            return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                && n.GetIPProperties().GatewayAddresses.Count > 0);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    private DriveVerdict? SystemDriveVerdict()
    {
        if (drives is null)
        {
            return null;
        }

        // The drive letter alone, for example 'C' from "C:\".
        var letter = RepairPlanner.SystemVolume[0];
        try
        {
            // Behind a RAID controller the Windows drive is its member disks, and the worst of them decides.
            var verdicts = drives.Scan()
                .Where(r => r.Drive.DriveLetters.Concat(r.Drive.RaidMember?.VolumeDriveLetters ?? [])
                    .Any(l => l.Length > 0 && char.ToUpperInvariant(l[0]) == letter))
                .Select(r => r.Assessment.Verdict)
                .ToList();
            // When no scanned drive carries the Windows letter, the result is null, so the check
            // stays silent instead of calling the drive healthy.
            return verdicts.Count > 0 ? verdicts.Max() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The fields mirror Windows' SYSTEM_POWER_STATUS in order and size (four bytes, then two
    /// ints), so they must not be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    /// <summary>
    /// Windows' BOOL is four bytes, which is why the return value is marshalled as Bool.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetSystemPowerStatus(out PowerStatus status);
}
