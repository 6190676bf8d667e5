using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using MaintenanceMachine.Core.Repair;
using Microsoft.Win32.SafeHandles;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// SFC's half of the runner. Into a pipe SFC writes its verdict in a mix of encodings and no progress
/// at all, so it runs in a pseudo console (ConPTY) instead, and what it draws there arrives as UTF-8
/// text with the terminal's escapes, which the repair runner replays on its virtual screen.
/// </summary>
public sealed partial class ProcessRunner
{
    /// <summary>
    /// EXTENDED_STARTUPINFO_PRESENT: tells CreateProcess that the struct is a StartupInfoEx
    /// carrying an attribute list.
    /// </summary>
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// STARTF_USESTDHANDLES.
    /// </summary>
    private const int UseStdHandles = 0x00000100;
    private static readonly nint PseudoConsoleAttribute = 0x00020016;   // PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE

    /// <summary>Wide enough that SFC's longest sentence stays on one row.</summary>
    private const short Columns = 120;
    private const short Rows = 30;

    private static async Task<int> RunInPseudoConsoleAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Zero means nothing to close. Each handle is reset to zero once it is closed or handed
        // on, so finally never closes it twice.
        nint inputRead = 0, inputWrite = 0, outputRead = 0, outputWrite = 0, console = 0, attributes = 0;
        var info = default(ProcessInformation);
        try
        {
            // No security attributes, so the handles aren't inheritable; size 0 takes the default
            // buffer.
            if (!CreatePipe(out inputRead, out inputWrite, 0, 0) || !CreatePipe(out outputRead, out outputWrite, 0, 0))
            {
                throw new Win32Exception();
            }

            // COORD packed into an int: 120 | (30 << 16) = 0x001E0078.
            var result = CreatePseudoConsole(Columns | (Rows << 16), inputRead, outputWrite, 0, out console);
            if (result != 0)
            {
                // A nonzero HRESULT is a failure.
                throw Marshal.GetExceptionForHR(result)!;
            }

            // The pseudo console holds its own copies of its ends of the pipes.
            CloseHandle(inputRead);
            CloseHandle(outputWrite);
            // Zeroed so finally skips them.
            inputRead = outputWrite = 0;

            nint size = 0;
            // With no list this call only reports the size needed; its false result is expected
            // and ignored.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributes, 0, PseudoConsoleAttribute, console, nint.Size, 0, 0))
            {
                throw new Win32Exception();
            }

            // The attribute list attaches the new process to the pseudo console.
            info = Start($"{command.FileName} {command.Arguments}", attributes);

            // Read on a thread of its own: the pipe handle is synchronous, and the pseudo console
            // only lets go once its output has been drained.
            var reader = Task.Factory.StartNew(
                () => Pump(new SafeFileHandle(outputRead, ownsHandle: true), onOutput),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The SafeFileHandle now owns the read end, and Pump disposes it.
            outputRead = 0;

            if (command.StandardInput is { } answer)
            {
                // ownsHandle false: inputWrite is still closed in finally. A buffer of 1 sends the
                // bytes straight through.
                using var input = new FileStream(new SafeFileHandle(inputWrite, ownsHandle: false), FileAccess.Write, 1, false);
                input.Write(Encoding.UTF8.GetBytes(answer));
            }

            // Kills by process id, since the tool may have started children of its own.
            var pid = info.ProcessId;
            using (cancellationToken.Register(() => KillTree(pid)))
            {
                await Exited(info.Process);
            }

            // Read before finally closes the process handle.
            GetExitCodeProcess(info.Process, out var exitCode);

            // Closing the pseudo console ends its output pipe, so the reader finishes.
            ClosePseudoConsole(console);
            // Zeroed so finally doesn't close it a second time.
            console = 0;
            await reader;
            // A cancelled run ends like a normal exit once the tool is killed; this turns it into
            // OperationCanceledException after the output has been drained.
            cancellationToken.ThrowIfCancellationRequested();
            return exitCode;
        }
        finally
        {
            // Reached only when something threw before the normal close.
            if (console != 0) ClosePseudoConsole(console);
            foreach (var handle in new[] { inputRead, inputWrite, outputRead, outputWrite, info.Process, info.Thread })
            {
                if (handle != 0) CloseHandle(handle);
            }

            if (attributes != 0)
            {
                // The list is deleted before its memory is freed.
                DeleteProcThreadAttributeList(attributes);
                Marshal.FreeHGlobal(attributes);
            }
        }
    }

    private static unsafe ProcessInformation Start(string commandLine, nint attributes)
    {
        var startup = new StartupInfoEx { AttributeList = attributes };
        // The size of the extended struct, which together with the flag makes CreateProcess read
        // AttributeList.
        startup.StartupInfo.Size = sizeof(StartupInfoEx);

        // No standard handles of this process leak into the tool: it writes to the pseudo console only.
        startup.StartupInfo.Flags = UseStdHandles;

        // CreateProcess may write into the command line, so it gets a copy of its own.
        var line = (commandLine + '\0').ToCharArray();
        fixed (char* text = line)
        {
            // inheritHandles false: the tool gets only the pseudo console, not this process's
            // handles.
            if (!CreateProcess(null, text, 0, 0, false, ExtendedStartupInfoPresent, 0, null, ref startup, out var info))
            {
                throw new Win32Exception();
            }

            return info;
        }
    }

    /// <summary>Completes when the process ends, without holding a thread while SFC runs.</summary>
    private static Task Exited(nint process)
    {
        // Continuations are kept off the thread-pool wait callback.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var handle = new ProcessHandle(process);
        RegisteredWaitHandle? registration = null;
        // executeOnlyOnce allows one callback. If it fires before registration is assigned,
        // Unregister is skipped and the one-shot wait ends by itself.
        registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) =>
        {
            registration?.Unregister(null);
            // Doesn't close the process handle (see ProcessHandle); finally does that.
            handle.Dispose();
            exited.TrySetResult();
        }, null, Timeout.Infinite, executeOnlyOnce: true);
        return exited.Task;
    }

    /// <summary>A process handle is signalled when the process ends, so it can be waited on.</summary>
    private sealed class ProcessHandle : WaitHandle
    {
        /// <summary>
        /// ownsHandle false: the handle stays owned by the caller's ProcessInformation.
        /// </summary>
        public ProcessHandle(nint process) => SafeWaitHandle = new SafeWaitHandle(process, ownsHandle: false);
    }

    private static void Pump(SafeFileHandle handle, Action<string> onOutput)
    {
        using var stream = new FileStream(handle, FileAccess.Read, 1, false);
        // The decoder carries a character split across two reads into the next one, so it comes
        // out whole.
        var decoder = Encoding.UTF8.GetDecoder();
        var bytes = new byte[4096];
        // Sized for the worst case of 4096 bytes, so GetChars never overflows.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
        int read;
        try
        {
            while ((read = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                var count = decoder.GetChars(bytes, 0, read, chars, 0);
                // Zero when a read ended mid-character.
                if (count > 0) onOutput(new string(chars, 0, count));
            }
        }
        catch (IOException)
        {
            // The pipe broke as the pseudo console closed: the output is complete.
        }
    }

    private static void KillTree(int processId)
    {
        try
        {
            // Throws ArgumentException when no process has that id.
            using var process = Process.GetProcessById(processId);
            KillTree(process);
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    /// <summary>
    /// Must match STARTUPINFOW field for field; Start passes its size to CreateProcess.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int Size;
        public nint Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreatePipe(out nint readPipe, out nint writePipe, nint attributes, int size);

    /// <param name="size">A COORD: columns in the low word, rows in the high word.</param>
    [LibraryImport("kernel32.dll")]
    private static partial int CreatePseudoConsole(int size, nint input, nint output, uint flags, out nint pseudoConsole);

    [LibraryImport("kernel32.dll")]
    private static partial void ClosePseudoConsole(nint pseudoConsole);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool UpdateProcThreadAttribute(nint list, uint flags, nint attribute, nint value, nint size, nint previousValue, nint returnSize);

    [LibraryImport("kernel32.dll")]
    private static partial void DeleteProcThreadAttributeList(nint list);

    [LibraryImport("kernel32.dll", EntryPoint = "CreateProcessW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CreateProcess(
        string? applicationName,
        char* commandLine,
        nint processAttributes,
        nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles,
        uint creationFlags,
        nint environment,
        string? currentDirectory,
        ref StartupInfoEx startupInfo,
        out ProcessInformation processInformation);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetExitCodeProcess(nint process, out int exitCode);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}
