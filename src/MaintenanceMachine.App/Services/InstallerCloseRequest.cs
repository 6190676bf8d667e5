using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// The one way the installer can ask a running copy of this app to close.
///
/// A named event needs no window, session or desktop. The app listens on it for as long as it is open;
/// the installer sets it and then waits a bounded time for the event to go before carrying on.
/// Auto-reset, so the listener consumes what it handles.
/// </summary>
public static class InstallerCloseRequest
{
    /// <summary>
    /// Local\ puts the name in the session's own namespace, so the installer finds the event only
    /// when it runs in the same session as the app.
    /// </summary>
    private const string Prefix = @"Local\SelvitiaEnterprises.MaintenanceMachine.CloseForInstaller.";

    /// <summary>How long the installer waits after the event has gone before carrying on.</summary>
    public static readonly TimeSpan ExitGrace = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// The event's name for an install running out of a given folder, so two installs in different
    /// folders don't share a doorbell. SHA-256 rather than string.GetHashCode: the installer computes
    /// this in its own process and the two must agree across processes, runtimes and days.
    /// </summary>
    public static string NameFor(string programFolder)
    {
        // The path is made full, stripped of its trailing separator and upper-cased before
        // hashing, so "c:\Tools\MM\" and "C:\tools\mm" name the same event. A relative folder
        // resolves against the current directory.
        var folder = Path.GetFullPath(programFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()));
        // Only the first 8 of the 32 hash bytes are used, written as 16 hex digits after the
        // prefix.
        return Prefix + Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>The name this process listens under, for the closing side to open.</summary>
    public static string ForThisApp => NameFor(AppContext.BaseDirectory);

    /// <summary>
    /// The event's access list: full control for the current user, SYSTEM and the administrators;
    /// Modify and Synchronize for authenticated users, enough to open the event and set it.
    /// </summary>
    public static EventWaitHandleSecurity Security()
    {
        var security = new EventWaitHandleSecurity();
        // Inherited entries are dropped, so only the four rules below govern the event.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        using (var current = WindowsIdentity.GetCurrent())
            if (current.User is { } user)
                security.AddAccessRule(new EventWaitHandleAccessRule(
                    user, EventWaitHandleRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            EventWaitHandleRights.FullControl, AccessControlType.Allow));
        // The installer may run under a different account than the one that started the app,
        // so any authenticated user may open and set the event.
        security.AddAccessRule(new EventWaitHandleAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Runs in the app for as long as it is open, waiting on its own thread for the installer's request.
    /// </summary>
    public sealed class Listener : IDisposable
    {
        private readonly EventWaitHandle _request;
        private readonly Thread _thread;
        private readonly ManualResetEvent _stop = new(false);

        public Listener(string name, Action onRequest)
        {
            // If an event of this name already exists, Create opens it instead, and the access
            // list passed here is not applied.
            _request = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name,
                out _, InstallerCloseRequest.Security());
            _thread = new Thread(() =>
            {
                // One request per listener: after the first wake the thread ends, and the
                // auto-reset event has already cleared itself, so later sets wake nothing here.
                if (WaitHandle.WaitAny([_request, _stop]) == 0)
                    onRequest();
            }) { IsBackground = true, Name = "Installer close request" };
            _thread.Start();
        }

        public void Dispose()
        {
            // Stop before the thread is gone, so a set after Dispose has nothing to wake.
            _stop.Set();
            // The thread is joined before the handles are disposed, so it never waits on a closed
            // handle.
            _thread.Join();
            _request.Dispose();
            _stop.Dispose();
        }
    }

    /// <summary>
    /// Opens the same event the app is listening on and asks it to close, then waits for the event to go.
    /// </summary>
    public static InstallerCloseOutcome AskToClose(string name, TimeSpan timeout, Action<string> log)
    {
        // The timeout counts from here, so opening and setting the event use up part of it.
        var watch = Stopwatch.StartNew();
        try
        {
            if (EventWaitHandleAcl.TryOpenExisting(name,
                    EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize,
                    out var request))
            {
                // The handle is closed before polling. A handle held here would keep the named
                // event alive, and StillOpen would never see it go.
                using (request)
                    request.Set();
                log("Maintenance Machine is open; asked it to close");
            }
            else
            {
                log("Maintenance Machine isn't open; nothing to close");
                return InstallerCloseOutcome.NotOpen;
            }

            // With a zero or negative timeout the loop never runs, and the result is StillOpen
            // straight after the set. Worked: with a 10 s timeout the name is checked every 100
            // ms, and a close seen at 2.3 s is reported after the 500 ms grace, near 2.8 s.
            while (watch.Elapsed < timeout)
            {
                Thread.Sleep(Poll);
                if (!StillOpen(name))
                {
                    // The event goes a moment before the process has finished exiting, so give it that moment.
                    Thread.Sleep(ExitGrace);
                    log($"Maintenance Machine closed after {watch.Elapsed.TotalSeconds:0.0} s");
                    return InstallerCloseOutcome.Closed;
                }
            }

            log($"Maintenance Machine was still open after {timeout.TotalSeconds:0} s; carrying on anyway");
            return InstallerCloseOutcome.StillOpen;
        }
        catch (Exception ex)
        {
            // Any exception from opening, setting or probing ends the attempt here rather than
            // stopping the installer.
            log($"Couldn't ask Maintenance Machine to close: {ex.GetType().Name}: {ex.Message}");
            return InstallerCloseOutcome.CouldNotAsk;
        }
    }

    /// <summary>
    /// Asks whether the event still <em>exists,</em> not whether anything is sitting on it: once it has
    /// been set, the listener has consumed the signal, so waiting on it would read the app as closed while
    /// its window is still up.
    /// </summary>
    private static bool StillOpen(string name)
    {
        try
        {
            // TryOpenExisting returns false when no object of this name exists. Synchronize is all
            // this probe asks for.
            if (EventWaitHandleAcl.TryOpenExisting(name, EventWaitHandleRights.Synchronize, out var handle))
            {
                // The handle is closed at once, for the same reason as in AskToClose: the probe
                // must not keep the event alive itself.
                handle.Dispose();
                return true;
            }
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // The object exists and its descriptor won't let this process read it, so it still counts as open.
            return true;
        }
    }
}

public enum InstallerCloseOutcome
{
    NotOpen,    // there was no doorbell to ask — the app wasn't open
    Closed,     // asked, and it went
    StillOpen,  // asked, and it didn't go within the time
    CouldNotAsk, // asking failed with an error
}
