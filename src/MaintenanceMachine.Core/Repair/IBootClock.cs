namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// When the computer last started.
/// </summary>
public interface IBootClock
{
    /// <summary>
    /// When the computer last turned on.
    /// </summary>
    DateTimeOffset LastBoot
    {
        // Getter only; nothing in this interface sets the boot time.
        get;
    }
}
