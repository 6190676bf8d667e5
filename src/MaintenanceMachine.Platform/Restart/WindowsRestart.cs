using System.ComponentModel;
using System.Diagnostics;

namespace MaintenanceMachine.Platform.Restart;

/// <summary>
/// Restarts Windows straight away, the way the Start menu's Restart does: programs are asked to
/// close, then Windows restarts. Windows' own shutdown tool holds the right to do this, so it is asked.
/// </summary>
public static class WindowsRestart
{
    /// <returns>True when Windows accepted the restart; false when it refused or couldn't be asked.</returns>
    public static bool Now()
    {
        try
        {
            // /r restarts and /t 0 removes the delay.
            using var shutdown = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (shutdown is null)
            {
                return false;
            }

            // This waits only for shutdown.exe, which ends once Windows has taken the request, not
            // for the restart itself.
            shutdown.WaitForExit();
            return shutdown.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // Thrown when shutdown.exe can't be started at all.
            return false;
        }
    }
}
