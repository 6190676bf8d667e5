namespace MaintenanceMachine.Core.Network;

/// <summary>
/// What one reading concluded.
/// </summary>
public enum NetworkVerdict
{
    /// <summary>
    /// There is nothing wrong.
    /// </summary>
    Healthy,

    /// <summary>
    /// There is no network connection on this computer at all - no network card
    /// with a connection to anything, wired or wireless.
    /// </summary>
    NoAdapter,

    /// <summary>
    /// There is a network connection, but it is switched off (or disabled in
    /// Windows).
    /// </summary>
    AdapterDisabled,

    /// <summary>
    /// The network cable is unplugged, so there is no connection at all.
    /// </summary>
    CableUnplugged,

    /// <summary>
    /// The connection is there, but the computer is not connected to
    /// any WiFi.
    /// </summary>
    WiFiNotConnected,

    /// <summary>
    /// No address.
    /// </summary>
    NoAddress,

    /// <summary>
    /// The router is not reachable.
    /// </summary>
    RouterUnreachable,

    /// <summary>
    /// DNS is not working.
    /// </summary>
    DnsFailing,

    /// <summary>
    /// The network is up, but a sign-in page is answering in place of the
    /// internet.
    /// </summary>
    SignInRequired,

    /// <summary>
    /// The internet is not reachable.
    /// </summary>
    NoInternet
}
