using System.Runtime.InteropServices;
using MaintenanceMachine.Core.Cleanup;

namespace MaintenanceMachine.Platform.Cleanup;

/// <summary>
/// The Recycle Bin of every drive, through the shell, which is what Windows itself reads and empties it with.
/// A failure is thrown with the shell's own wording, which the cleanup shows.
/// </summary>
public sealed partial class RecycleBin : IRecycleBin
{
    private const uint NoConfirmation = 0x1, NoProgressUi = 0x2, NoSound = 0x4;   // SHERB_*
    private const int Unexpected = unchecked((int)0x8000FFFF);                     // E_UNEXPECTED

    public unsafe (long Bytes, long Items) Query()
    {
        // SHQUERYRBINFO: cbSize, then the size and the count. The 64-bit shell aligns them to 8 bytes; the 32-bit
        // one packs them right after cbSize.
        var offset = IntPtr.Size == 8 ? 8 : 4;
        // The buffer is 24 bytes on 64-bit and 20 on 32-bit, and cbSize holds that same total.
        var info = stackalloc byte[offset + 16];
        *(int*)info = offset + 16;

        // A null root path asks about the bins of all drives together.
        Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(null, info));
        return (*(long*)(info + offset), *(long*)(info + offset + 8));
    }

    public void Empty()
    {
        // The shell answers E_UNEXPECTED when the bin is already empty: what was asked is done. Whether everything
        // went is read afterwards with Query.
        var result = SHEmptyRecycleBinW(0, null, NoConfirmation | NoProgressUi | NoSound);
        // Other failures throw; success codes pass through ThrowExceptionForHR without throwing.
        if (result != Unexpected)
        {
            Marshal.ThrowExceptionForHR(result);
        }
    }

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int SHQueryRecycleBinW(string? rootPath, byte* info);

    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHEmptyRecycleBinW(nint window, string? rootPath, uint flags);
}
