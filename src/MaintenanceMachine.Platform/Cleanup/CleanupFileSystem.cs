using System.Runtime.InteropServices;
using MaintenanceMachine.Core.Cleanup;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.Cleanup;

/// <summary>
/// The disk as the cleanup sees it. Listing and reading go through .NET; on Windows, the check and the delete
/// open the file itself, so that the file that was checked is the file that is deleted.
/// </summary>
/// <remarks>
/// <para>
/// Only Windows locks files against deletion, so only there can "in use" be told from "not allowed": elsewhere a
/// file that is there counts as deletable, and a refusal shows when it is deleted.
/// </para>
/// </remarks>
public sealed partial class CleanupFileSystem : ICleanupFileSystem
{
    // Nothing is skipped: hidden and system files are junk as well, and links must be seen to be left alone.
    private static readonly EnumerationOptions AllEntries = new() { AttributesToSkip = 0, IgnoreInaccessible = false };

    private const uint Delete = 0x00010000;                      // DELETE
    private const uint ReadAttributes = 0x80;                    // FILE_READ_ATTRIBUTES
    private const uint ShareAll = 0x7;                           // FILE_SHARE_READ | WRITE | DELETE
    /// <summary>
    /// A path that is not there fails with file or path not found instead of being created.
    /// </summary>
    private const uint OpenExisting = 3;
    private const uint OpenReparsePoint = 0x00200000;            // FILE_FLAG_OPEN_REPARSE_POINT: the link, not its target
    /// <summary>
    /// The FILE_INFO_BY_HANDLE_CLASS value for FILE_DISPOSITION_INFO, whose single BOOLEAN marks
    /// the file for deletion.
    /// </summary>
    private const int FileDispositionInfo = 4;
    private const int ErrorFileNotFound = 2, ErrorPathNotFound = 3, ErrorAccessDenied = 5;
    private const int ErrorSharingViolation = 32, ErrorLockViolation = 33;

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// File.GetAttributes throws for a missing path rather than returning false.
    /// </summary>
    public bool IsReparsePoint(string directory) =>
        (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// With IgnoreInaccessible off, an unreadable folder throws instead of looking empty. Only this
    /// level is listed, and the list is complete before anything is acted on.
    /// </summary>
    public IReadOnlyList<FileSystemEntry> GetEntries(string directory) =>
        new DirectoryInfo(directory).EnumerateFileSystemInfos("*", AllEntries).Select(Entry).ToList();

    public FileSystemEntry? GetFile(string path)
    {
        var file = new FileInfo(path);
        // FileInfo.Exists is false for a directory, so a folder path gives null.
        return file.Exists ? Entry(file) : null;
    }

    public DeleteCheck CheckDelete(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return GetFile(path) is null ? DeleteCheck.Missing : DeleteCheck.Deletable;
        }

        // Opening for deletion while sharing everything fails only where another program holds the file without
        // letting it go, or where Windows does not allow deleting it.
        using var handle = CreateFileW(path, Delete, ShareAll, 0, OpenExisting, OpenReparsePoint, 0);
        if (!handle.IsInvalid)
        {
            return DeleteCheck.Deletable;
        }

        // The error is read straight after CreateFileW, before another call can replace it.
        var error = Marshal.GetLastPInvokeError();
        // An unknown error throws rather than being guessed into one of the answers.
        return error switch
        {
            ErrorSharingViolation or ErrorLockViolation => DeleteCheck.InUse,
            ErrorAccessDenied => DeleteCheck.AccessDenied,
            ErrorFileNotFound or ErrorPathNotFound => DeleteCheck.Missing,
            _ => throw Failure(error, path),
        };
    }

    public unsafe void DeleteFile(CleanupFile file)
    {
        if (!OperatingSystem.IsWindows())
        {
            Verify(GetFile(file.Path) ?? throw new FileNotFoundException(null, file.Path), file);
            File.Delete(file.Path);
            return;
        }

        // One handle from check to delete: the file is marked for deletion through the handle it was checked by,
        // and goes when the handle closes, so nothing put in its place meanwhile can be deleted instead.
        using var handle = CreateFileW(file.Path, Delete | ReadAttributes, ShareAll, 0, OpenExisting, OpenReparsePoint, 0);
        // The error thrown comes from whichever of the two calls failed.
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
        {
            throw Failure(Marshal.GetLastPInvokeError(), file.Path);
        }

        // The size comes in two 32-bit halves: SizeHigh 1 and SizeLow 16 give 4,294,967,312 bytes.
        Verify(new FileSystemEntry(file.Path, false, ((long)info.SizeHigh << 32) | info.SizeLow,
            DateTime.FromFileTimeUtc((long)info.LastWriteTime), (info.Attributes & (uint)FileAttributes.ReparsePoint) != 0), file);

        byte deleteFile = 1;
        if (!SetFileInformationByHandle(handle, FileDispositionInfo, &deleteFile, 1))
        {
            throw Failure(Marshal.GetLastPInvokeError(), file.Path);
        }
    }

    public bool TryDeleteEmptyDirectory(string path, string approvedRoot)
    {
        var folder = new DirectoryInfo(path);
        // Containment is checked first, so nothing outside the approved root is looked at. A link,
        // or a folder with any entry (hidden ones included), is left alone and reported as false.
        if (!CleanupPaths.IsInside(path, approvedRoot) || !folder.Exists
            || (folder.Attributes & FileAttributes.ReparsePoint) != 0 || folder.EnumerateFileSystemInfos("*", AllEntries).Any())
        {
            return false;
        }

        // The delete is non-recursive, so if something arrives after the check this throws instead
        // of deleting it.
        folder.Delete(recursive: false);
        return true;
    }

    private static FileSystemEntry Entry(FileSystemInfo info) => new(
        info.FullName,
        info is DirectoryInfo,
        info is FileInfo file ? file.Length : 0,
        info.LastWriteTimeUtc,
        (info.Attributes & FileAttributes.ReparsePoint) != 0);

    /// <summary>Refuses a file that became a link, or changed, since the user reviewed it.</summary>
    private static void Verify(FileSystemEntry current, CleanupFile file)
    {
        // Equality is exact: any change in size or write time, even one tick, refuses the file.
        if (current.IsReparsePoint || current.Length != file.Length || current.LastWriteTimeUtc != file.LastWriteTimeUtc)
        {
            throw new UnsafeToDeleteException(CleanupReasons.ChangedSinceScan);
        }
    }

    /// <summary>A Windows error as the exception .NET's own file calls throw for it, which the cleanup tells apart.</summary>
    private static Exception Failure(int error, string path) => error switch
    {
        ErrorFileNotFound => new FileNotFoundException(null, path),
        ErrorPathNotFound => new DirectoryNotFoundException(path),
        ErrorAccessDenied => new UnauthorizedAccessException(path),
        _ => new IOException(Marshal.GetPInvokeErrorMessage(error) + ": " + path, unchecked((int)0x80070000) | error),
    };

    /// <summary>BY_HANDLE_FILE_INFORMATION, whose FILETIMEs sit on 4-byte boundaries.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct FileInformation
    {
        /// <summary>
        /// Pack 4 keeps the ulongs right after Attributes; default packing would add 4 bytes there
        /// and shift every later field.
        /// </summary>
        public uint Attributes;
        public ulong CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, SizeHigh, SizeLow, NumberOfLinks, IndexHigh, IndexLow;
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string fileName, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, void* information, uint size);
}
