using System.Diagnostics;
using System.Runtime.InteropServices;
using MaintenanceMachine.Core.Cleanup;

namespace MaintenanceMachine.Platform.Cleanup;

/// <summary>
/// Finds programs by process name (as <see cref="Process.GetProcessesByName(string)"/> takes it, without ".exe"),
/// closes them the way clicking X does, and stops what is left of them only once none has a window.
/// </summary>
public sealed partial class ProcessInspector : IProcessInspector
{
    private const uint CloseMessage = 0x0010;   // WM_CLOSE

    public bool IsAnyRunning(IEnumerable<string> processNames) =>
        processNames.Any(name => Processes(name, list => list.Length > 0));

    /// <summary>
    /// Sends each visible window of the programs the message its X button sends, so each can ask about unsaved
    /// work, then waits for the processes to end. <see cref="Process.CloseMainWindow"/> would reach only one window.
    /// </summary>
    public bool RequestClose(IEnumerable<string> processNames, TimeSpan timeout)
    {
        var names = processNames.ToList();
        // One snapshot of windows is taken before any close request; a window opened after it is
        // not asked to close.
        var windows = VisibleWindows();
        foreach (var name in names)
        {
            Processes(name, list =>
            {
                var ids = list.Select(p => p.Id).ToHashSet();
                foreach (var window in windows.Where(w => ids.Contains(w.ProcessId)))
                {
                    // The message is posted, not sent: the call does not wait, so a program asking
                    // about unsaved work does not hold up the loop.
                    PostMessageW(window.Handle, CloseMessage, 0, 0);
                }
                return true;
            });
        }

        // One timeout covers all the names together.
        WaitForExit(names, timeout);
        // A program still showing its save prompt counts as still running.
        return !IsAnyRunning(names);
    }

    public bool HasVisibleWindows(IEnumerable<string> processNames)
    {
        var windows = VisibleWindows().Select(w => w.ProcessId).ToHashSet();
        return processNames.Any(name => Processes(name, list => list.Any(p => windows.Contains(p.Id))));
    }

    /// <summary>
    /// Stops a program only while none of its processes has a visible window: a browser's helper processes have no
    /// windows of their own, and stopping them under an open window would lose its tabs.
    /// </summary>
    public bool StopBackgroundOnly(IEnumerable<string> processNames, TimeSpan timeout)
    {
        var names = processNames.ToList();
        var windows = VisibleWindows().Select(w => w.ProcessId).ToHashSet();
        foreach (var name in names)
        {
            Processes(name, list =>
            {
                // One visible window spares every process of that name, not only its own.
                if (list.Any(p => windows.Contains(p.Id)))
                {
                    return false;
                }

                foreach (var process in list)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    {
                        // Already gone, or not ours to stop; the check below tells which.
                    }
                }
                return true;
            });
        }

        WaitForExit(names, timeout);
        return !IsAnyRunning(names);
    }

    private static void WaitForExit(IReadOnlyList<string> names, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        foreach (var name in names)
        {
            Processes(name, list =>
            {
                foreach (var process in list)
                {
                    // The budget is shared: with 5 seconds and a first process taking 3, the next
                    // gets 2.
                    var left = timeout - watch.Elapsed;
                    if (left <= TimeSpan.Zero || !process.WaitForExit(left))
                    {
                        // Once the budget is spent, every later wait returns false at once.
                        return false;
                    }
                }
                return true;
            });
        }
    }

    /// <summary>Runs <paramref name="use"/> over the processes of one name, and releases them after.</summary>
    private static T Processes<T>(string name, Func<Process[], T> use)
    {
        // This is an empty array when nothing runs, so use always gets a list.
        var list = Process.GetProcessesByName(name);
        try
        {
            return use(list);
        }
        finally
        {
            foreach (var process in list)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>The visible top-level windows, each with the process it belongs to.</summary>
    private static unsafe List<(nint Handle, int ProcessId)> VisibleWindows()
    {
        var found = new List<(nint Handle, int ProcessId)>();
        // A normal handle lets the static callback reach the list through an nint. It is freed
        // once EnumWindows returns, since all the callbacks run inside that call.
        var state = GCHandle.Alloc(found);
        try
        {
            EnumWindows(&OnWindow, GCHandle.ToIntPtr(state));
        }
        finally
        {
            state.Free();
        }
        return found;
    }

    [UnmanagedCallersOnly]
    private static int OnWindow(nint window, nint state)
    {
        if (IsWindowVisible(window))
        {
            GetWindowThreadProcessId(window, out var processId);
            ((List<(nint, int)>)GCHandle.FromIntPtr(state).Target!).Add((window, (int)processId));
        }
        // Nonzero keeps the enumeration going; 0 would end it early.
        return 1;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool EnumWindows(delegate* unmanaged<nint, nint, int> callback, nint state);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool IsWindowVisible(nint window);

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool PostMessageW(nint window, uint message, nint wParam, nint lParam);
}
