using System.Security.Principal;

namespace MaintenanceMachine.Platform.Security;

/// <summary>
/// Whether this copy runs with administrator rights: most repairs need them, so the home page says which it is.
/// </summary>
public static class Elevation
{
    /// <summary>True when the process's own account holds the Administrators role now, not merely belongs to it.</summary>
    public static bool IsElevated
    {
        get
        {
            // Under UAC an administrator's unelevated token has the Administrators role switched
            // off, so IsInRole is true only in an elevated process.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
