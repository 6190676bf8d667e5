namespace MaintenanceMachine.Core.Network;

/// <summary>
/// A change the network check recommends.
/// </summary>
public enum NetworkFix
{
    /// <summary>
    /// Switch the network connection back on - it is off.
    /// </summary>
    EnableAdapter,

    /// <summary>
    /// Clear the copy Windows keeps of recent names.
    /// </summary>
    FlushDns,

    /// <summary>
    /// Ask for the address again.
    /// </summary>
    RenewIp,

    /// <summary>
    /// Turn the network connection off and on again.
    /// </summary>
    RestartAdapter,

    /// <summary>
    /// Switch DNS back to what the router gives.
    /// </summary>
    DnsToAutomatic,

    /// <summary>
    /// Reset Winsock and IP - changes Windows itself.
    /// </summary>
    ResetStack
}
