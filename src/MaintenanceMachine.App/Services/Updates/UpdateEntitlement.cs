using RaldaVio;

namespace MaintenanceMachine.App.Services.Updates;

/// <summary>What the licence says about updates, read afresh at each check.</summary>
public interface IUpdateEntitlement
{
    /// <summary>
    /// The last day whose releases the licence's free updates cover (null: no such limit), and whether the licence
    /// is a paid one in force, the only kind that limits updates. May throw when the licence can't be read.
    /// </summary>
    (DateOnly? Until, bool Active) Read();
}

/// <summary>The updates entitlement of this PC's licence, from the licence service's current status.</summary>
public sealed class LicenseUpdateEntitlement(ILicenseService license) : IUpdateEntitlement
{
    /// <summary>Licensed, or in its grace period, is a paid licence in force; a trial or no licence limits nothing.</summary>
    public (DateOnly? Until, bool Active) Read()
    {
        // Read once, so the end date and the state come from one status.
        var status = license.Status;
        // A trial or any other state gives Active false, which IsCovered treats as covering every
        // release, whatever UpdatesUntil says.
        return (status.UpdatesUntil, status.State is LicenseState.Licensed or LicenseState.Grace);
    }
}
