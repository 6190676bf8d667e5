using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Platform.Restart;

/// <summary>
/// When Windows last started: now minus the time it has been running. Read once, since it can't
/// change while the program runs, so two readings always agree.
/// </summary>
public sealed class BootClock : IBootClock
{
    /// <summary>
    /// TickCount64 counts milliseconds since Windows started and doesn't wrap the way the 32-bit
    /// TickCount does.
    /// </summary>
    public DateTimeOffset LastBoot { get; } = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
}
