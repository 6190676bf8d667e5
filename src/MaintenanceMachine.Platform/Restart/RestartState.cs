using System.Security;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.DriveHealth;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.Restart;

/// <summary>
/// What Windows has lined up for its next restart: restarts that updates and repairs are waiting
/// for, and the disk checks booked to run before Windows starts. One class answers both, because
/// both are read from the same places, and the repair runner takes either as the other.
/// </summary>
public sealed class RestartState : IRestartSignal, IBootCheckState
{
    private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    private const uint FsctlIsVolumeDirty = 0x00090078;
    private const uint VolumeIsDirty = 0x1;
    private const uint GenericRead = 0x8000_0000;

    /// <summary>
    /// Any one of the three reasons counts as a restart waiting.
    /// </summary>
    public bool IsRestartPending() => PendingReasons().Count > 0;

    /// <summary>
    /// Why Windows is waiting for a restart, in words for the person; empty when it isn't. These are
    /// the three places Windows itself marks it.
    /// </summary>
    public IReadOnlyList<string> PendingReasons()
    {
        var reasons = new List<string>();
        // The key's presence alone is the signal; its values aren't read.
        if (KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            reasons.Add("Windows Update");
        if (KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            reasons.Add("a Windows component update");
        // The value is a multi-string. An empty list, or a value of another type, doesn't count.
        if (ReadSessionManager("PendingFileRenameOperations") is { Length: > 0 })
            reasons.Add("files waiting to be replaced");
        return reasons;
    }

    /// <summary>
    /// Null when the key or value is missing, isn't a multi-string, or can't be read.
    /// </summary>
    public IReadOnlyList<string>? BootExecute() => ReadSessionManager("BootExecute");

    /// <summary>Windows checks a drive at startup when its dirty flag is set; reading the flag needs
    /// administrator rights, and without them the answer is null.</summary>
    public bool? IsDirty(string volume)
    {
        try
        {
            // "C:\" becomes "\\.\C:"; the trailing backslash is trimmed because a volume's device
            // path has none.
            using var handle = DeviceIo.Open(@"\\.\" + volume.TrimEnd('\\'), GenericRead);
            // The answer is one 32-bit word. The dirty bit is the lowest bit, so it sits in the
            // first byte.
            var flags = new byte[sizeof(uint)];
            // A failed request gives null ("can't tell"), never a clean drive.
            return DeviceIo.Control(handle, FsctlIsVolumeDirty, flags, 0) ? (flags[0] & VolumeIsDirty) != 0 : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool KeyExists(string path)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key is not null;
        }
        catch (SecurityException)
        {
            // A key closed to this user counts as absent, so it adds no reason.
            return false;
        }
    }

    private static string[]? ReadSessionManager(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SessionManager);
            return key?.GetValue(name) as string[];
        }
        catch (SecurityException)
        {
            return null;
        }
    }
}
