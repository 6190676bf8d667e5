using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.DriveHealth;

/// <summary>
/// The few kernel32 calls the drive reads rest on: opening a device, sending it an IOCTL, and
/// listing the device names Windows knows (PhysicalDrive0, C:, ...).
/// </summary>
/// <remarks>
/// Failures come out as <see cref="UnauthorizedAccessException"/> (not an administrator) or
/// <see cref="IOException"/>, the two the drive health scanner and page catch.
/// </remarks>
internal static partial class DeviceIo
{
    /// <summary>No data access: enough for the query IOCTLs, and allowed without administrator rights.</summary>
    public const uint QueryOnly = 0;

    /// <summary>GENERIC_READ | GENERIC_WRITE, which SMART, the NVMe log and the miniport commands need.</summary>
    public const uint ReadWrite = 0xC000_0000;

    /// <summary>
    /// Sharing read and write lets the device open while other processes hold it. Otherwise it
    /// would fail with a sharing violation.
    /// </summary>
    private const uint ShareReadWrite = 3;
    private const uint OpenExisting = 3;
    private const int AccessDenied = 5;
    private const int InsufficientBuffer = 122;

    /// <summary>Opens <paramref name="path"/>, or throws when it cannot.</summary>
    public static SafeFileHandle Open(string path, uint access)
    {
        var handle = CreateFile(path, access, ShareReadWrite, 0, OpenExisting, 0, 0);
        // A failed open throws, so callers never hold an invalid handle.
        return handle.IsInvalid ? throw Failure(path) : handle;
    }

    /// <summary>
    /// Sends <paramref name="code"/> with the first <paramref name="inputSize"/> bytes of
    /// <paramref name="buffer"/>, the answer written back over it. False when the driver refuses.
    /// </summary>
    public static unsafe bool Control(SafeFileHandle device, uint code, byte[] buffer, int inputSize)
    {
        // The array is pinned for the call. The same memory is the input and the output, so the
        // answer replaces the request.
        fixed (byte* data = buffer)
        {
            return DeviceIoControl(device, code, data, inputSize, data, buffer.Length, out _, 0);
        }
    }

    /// <summary>Every MS-DOS device name: PhysicalDrive0, C:, Scsi0: and the rest.</summary>
    public static unsafe IReadOnlyList<string> DosDeviceNames()
    {
        // Starts at 16,384 chars and doubles: 32,768, 65,536, and so on. Growth stops at 4,194,304
        // (1 << 22).
        for (var size = 16_384; ; size *= 2)
        {
            var names = new char[size];
            int length;
            fixed (char* target = names)
            {
                // With a null name, every device name comes back, each null-terminated, with an
                // extra null at the end. RemoveEmptyEntries drops the empty tail.
                length = QueryDosDevice(null, target, size);
            }

            if (length > 0)
                return new string(names, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
            // Only a too-small buffer is retried. Any other error, or reaching the cap, throws.
            if (Marshal.GetLastPInvokeError() != InsufficientBuffer || size >= 1 << 22)
                throw Failure("The list of devices");
        }
    }

    /// <summary>The last Win32 error as one of the exceptions the callers catch.</summary>
    private static Exception Failure(string what)
    {
        // Read first, before any other P/Invoke can replace the last error.
        var error = Marshal.GetLastPInvokeError();
        var message = $"{what}: {Marshal.GetPInvokeErrorMessage(error)}";
        return error == AccessDenied ? new UnauthorizedAccessException(message) : new IOException(message);
    }

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(
        string fileName, uint desiredAccess, uint shareMode, nint securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, nint templateFile);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool DeviceIoControl(
        SafeFileHandle device, uint ioControlCode, byte* inBuffer, int inBufferSize,
        byte* outBuffer, int outBufferSize, out int bytesReturned, nint overlapped);

    [LibraryImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial int QueryDosDevice(string? deviceName, char* targetPath, int max);
}
