using System.Runtime.InteropServices;
using System.Security;
using MaintenanceMachine.Core.Repair;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.Restart;

/// <summary>
/// What Windows has lined up for its next restart: restarts that updates and repairs are waiting
/// for, and the disk checks booked to run before Windows starts. One class answers both, because
/// both are read from the same places, and the repair runner takes either as the other.
/// </summary>
public sealed partial class RestartState : IRestartSignal, IBootCheckState
{
    private const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    private const uint FsctlIsVolumeDirty = 0x00090078;
    private const uint VolumeIsDirty = 0x1;

    public bool IsRestartPending() => PendingReasons().Count > 0;

    /// <summary>
    /// Why Windows is waiting for a restart, in words for the person; empty when it isn't. These are
    /// the three places Windows itself marks it.
    /// </summary>
    public IReadOnlyList<string> PendingReasons()
    {
        var reasons = new List<string>();
        if (KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
            reasons.Add("Windows Update");
        if (KeyExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
            reasons.Add("a Windows component update");
        if (ReadSessionManager("PendingFileRenameOperations") is { Length: > 0 })
            reasons.Add("files waiting to be replaced");
        return reasons;
    }

    public IReadOnlyList<string>? BootExecute() => ReadSessionManager("BootExecute");

    /// <summary>Windows checks a drive at startup when its dirty flag is set; reading the flag needs
    /// administrator rights, and without them the answer is null.</summary>
    public bool? IsDirty(string volume)
    {
        using var handle = CreateFile(@"\\.\" + volume.TrimEnd('\\'), 0x80000000 /* GENERIC_READ */, 3 /* read | write */, 0, 3 /* OPEN_EXISTING */, 0, 0);
        if (handle.IsInvalid)
        {
            return null;
        }

        return DeviceIoControl(handle, FsctlIsVolumeDirty, 0, 0, out var flags, sizeof(uint), out _, 0)
            ? (flags & VolumeIsDirty) != 0
            : null;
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

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, out uint output, int outputSize, out int returned, nint overlapped);
}
