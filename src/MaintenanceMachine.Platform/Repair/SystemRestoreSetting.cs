using System.Security;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>Whether System Restore is switched on, as Windows records it.</summary>
internal static class SystemRestoreSetting
{
    /// <summary>
    /// False when a policy turns System Restore off or Windows stopped making restore points
    /// (RPSessionInterval 0 once protection is off everywhere); null when neither can be read.
    /// </summary>
    public static bool? IsOn()
    {
        try
        {
            using var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore");
            // Only a DWORD of 1 turns it off; a missing key, a 0 or a value of another type falls
            // through to the second check.
            if (policy?.GetValue("DisableSR") is 1)
            {
                return false;
            }

            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore");
            // A missing key, a missing value or a value that isn't a DWORD gives null, meaning
            // "can't tell", not false.
            return key?.GetValue("RPSessionInterval") is int interval ? interval != 0 : null;
        }
        catch (SecurityException)
        {
            // A key closed to this user gives "can't tell" as well.
            return null;
        }
    }
}
