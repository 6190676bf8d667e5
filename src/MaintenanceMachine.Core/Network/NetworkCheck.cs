namespace MaintenanceMachine.Core.Network;

/// <summary>
/// One step of the network check, in the order it is done.
/// </summary>
/// <remarks>
/// <para>
/// The order is a dependency order: a later check is not worth doing once an
/// earlier one has failed. <see cref="NetworkVerdict"/>
/// says what each failure is.
/// </para>
/// </remarks>
public enum NetworkCheck
{
    /// <summary>Is there a network connection at all.</summary>
    Adapter,

    /// <summary>Has the network connection been given an address.</summary>
    Address,

    /// <summary>Can the connection reach the router.</summary>
    Router,

    /// <summary>Can the computer ask DNS to look a site up.</summary>
    Dns,

    /// <summary>Can anything outside the network be reached.</summary>
    Internet
}
