using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.Printers;

/// <summary>
/// The print spooler's own functions (<c>winspool.drv</c>): the printers with their status bits, their jobs, and
/// the controls Windows' print queue window uses.
/// </summary>
internal static unsafe partial class Winspool
{
    /// <summary>
    /// Flags for EnumPrinters: local printers and connections to printers on other machines.
    /// </summary>
    public const uint EnumLocal = 0x2, EnumConnections = 0x4;     // PRINTER_ENUM_LOCAL, PRINTER_ENUM_CONNECTIONS
    public const uint AccessAdminister = 0x4, AccessUse = 0x8;     // PRINTER_ACCESS_ADMINISTER, PRINTER_ACCESS_USE
    public const uint AllAccess = 0xF000C;                         // PRINTER_ALL_ACCESS
    public const uint ControlResume = 2;                           // PRINTER_CONTROL_RESUME
    public const uint JobControlDelete = 5;                        // JOB_CONTROL_DELETE
    /// <summary>
    /// Win32 error codes as Marshal.GetLastPInvokeError returns them; Read retries only on
    /// InsufficientBuffer.
    /// </summary>
    public const int InsufficientBuffer = 122, InvalidParameter = 87;

    /// <summary>PRINTER_INFO_2W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PrinterInfo2
    {
        /// <summary>
        /// Field order and sizes must match the native struct, because Read casts the buffer to it.
        /// The nint fields point at strings in that same buffer; Text reads them.
        /// </summary>
        public nint ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location, DevMode,
            SepFile, PrintProcessor, Datatype, Parameters, SecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    /// <summary>JOB_INFO_1W; <see cref="Submitted"/> is UTC.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JobInfo1
    {
        /// <summary>
        /// Same rule as PrinterInfo2: this layout is read straight from the spooler's buffer.
        /// </summary>
        public uint JobId;
        public nint PrinterName, MachineName, UserName, Document, Datatype, StatusText;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public SystemTime Submitted;
    }

    /// <summary>
    /// SYSTEMTIME: eight 16-bit fields in exactly this order, embedded by value in JobInfo1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    /// <summary>PRINTER_DEFAULTSW: only the access asked for is set.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PrinterDefaults
    {
        /// <summary>
        /// Left zero; OpenPrinter gets only the access right.
        /// </summary>
        public nint Datatype, DevMode;
        public uint DesiredAccess;
    }

    /// <summary>An open printer, closed with ClosePrinter.</summary>
    public sealed class PrinterHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ownsHandle true: disposing or finalizing calls ReleaseHandle, which closes the printer.
        /// </summary>
        public PrinterHandle() : base(ownsHandle: true) { }

        /// <summary>
        /// Zero and -1 count as invalid, so a handle from a failed open never reaches ClosePrinter.
        /// </summary>
        protected override bool ReleaseHandle() => ClosePrinter(handle);
    }

    /// <summary>An Enum* call: with a null buffer it says how big the buffer must be.</summary>
    public delegate bool Enumerate(byte* buffer, uint size, out uint needed, out uint returned);

    /// <summary>
    /// Runs an Enum* call with a buffer of the size it asks for and maps each record while the buffer still holds
    /// the strings the records point into. Null when the call fails, as it does while the spooler is stopped.
    /// </summary>
    public static List<TResult>? Read<TInfo, TResult>(Enumerate call, Func<TInfo, TResult> map)
        where TInfo : unmanaged
    {
        // A fixed pointer to an empty array is null, so the first call passes no buffer and only
        // learns the size.
        uint size = 0;
        while (true)
        {
            var buffer = new byte[size];
            fixed (byte* start = buffer)
            {
                if (call(start, size, out var needed, out var count))
                {
                    // The count is cast to int for the list's capacity.
                    var items = new List<TResult>((int)count);
                    for (var i = 0; i < count; i++)
                    {
                        // Records sit at the start of the buffer and their strings after them. map
                        // must copy out anything it keeps before the fixed block ends and the
                        // buffer can move.
                        items.Add(map(((TInfo*)start)[i]));
                    }

                    return items;
                }

                // The list can grow between the two calls, so ask again with the new size.
                if (Marshal.GetLastPInvokeError() != InsufficientBuffer || needed <= size)
                {
                    // Any other error ends the loop. So does a failure that asks for no more than
                    // the buffer already had, which would otherwise spin forever.
                    return null;
                }

                // Each retry allocates a fresh array of exactly the requested size.
                size = needed;
            }
        }
    }

    /// <summary>Opens a printer with the first of the access rights Windows grants.</summary>
    public static PrinterHandle? Open(string name, params uint[] access)
    {
        // Rights are tried in the order given. An empty list returns null.
        foreach (var desired in access)
        {
            var defaults = new PrinterDefaults { DesiredAccess = desired };
            if (OpenPrinter(name, out var handle, &defaults))
            {
                return handle;
            }

            // A failed open still yields a handle object, but an invalid one; disposing it never
            // calls ClosePrinter.
            handle.Dispose();
        }

        return null;
    }

    /// <summary>
    /// A zero pointer gives an empty string, not null.
    /// </summary>
    public static string Text(nint text) => Marshal.PtrToStringUni(text) ?? string.Empty;

    /// <summary>
    /// SetLastError lets Read tell a too-small buffer from a real failure.
    /// </summary>
    [LibraryImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnumPrinters(uint flags, string? name, uint level, byte* buffer, uint size, out uint needed, out uint returned);

    [LibraryImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool EnumJobs(PrinterHandle printer, uint firstJob, uint jobs, uint level, byte* buffer, uint size, out uint needed, out uint returned);

    [LibraryImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenPrinter(string name, out PrinterHandle handle, PrinterDefaults* defaults);

    /// <summary>
    /// Takes the raw handle because ReleaseHandle calls it with the SafeHandle's own field.
    /// </summary>
    [LibraryImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ClosePrinter(nint printer);

    [LibraryImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetPrinter(PrinterHandle printer, uint level, byte* info, uint command);

    [LibraryImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetJob(PrinterHandle printer, uint jobId, uint level, byte* info, uint command);

    [LibraryImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool SetDefaultPrinter(string name);

    [LibraryImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeletePrinter(PrinterHandle printer);

    [LibraryImport("winspool.drv", EntryPoint = "DeletePrinterConnectionW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeletePrinterConnection(string name);
}
