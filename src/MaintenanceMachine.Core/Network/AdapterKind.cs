namespace MaintenanceMachine.Core.Network;

/// <summary>
/// What kind of network connection an adapter is.
/// </summary>
public enum AdapterKind
{
    /// <summary>A cable.</summary>
    Ethernet,

    /// <summary>Wireless.</summary>
    WiFi,

    /// <summary>Anything else.</summary>
    Other
}
