namespace MaintenanceMachine.Core.Network;

/// <summary>
/// How the network is asked about.
/// </summary>
/// <remarks>
/// <para>
/// These change nothing: that is <see cref="INetworkFixer"/>.
/// </para>
/// </remarks>
public interface INetworkProbe
{
    /// <summary>
    /// Every network connection on the computer, up or down.
    /// </summary>
    IReadOnlyList<NetworkAdapter> Adapters();

    /// <summary>
    /// A wireless connection's details, or null if it is not one.
    /// </summary>
    WiFiInfo? WiFi(NetworkAdapter adapter);

    /// <summary>
    /// True when the user is not sitting at the computer.
    /// </summary>
    bool IsRemoteSession { get; }

    /// <summary>
    /// Answers a ping, or times out.
    /// </summary>
    Task<bool> PingAsync(string address, CancellationToken cancellationToken);

    /// <summary>
    /// Whether a port on a host accepts a connection.
    /// </summary>
    Task<bool> TcpConnectAsync(string address, int port, CancellationToken cancellationToken);

    /// <summary>
    /// Asks a particular DNS server the name.
    /// </summary>
    /// <param name="name">The name to look up.</param>
    /// <param name="dnsServer">The server to ask, or null for the system's own resolver.</param>
    /// <param name="cancellationToken">Stops it.</param>
    Task<bool> ResolveAsync(string name, string? dnsServer, CancellationToken cancellationToken);

    /// <summary>
    /// Whether the wider internet is reachable.
    /// </summary>
    Task<InternetProbeResult> InternetAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What asking whether the internet works gave.
/// </summary>
public enum InternetProbeResult
{
    /// <summary>
    /// It is reachable.
    /// </summary>
    Ok,

    /// <summary>
    /// A network is there, and it is asking for sign-in first.
    /// </summary>
    SignInPage,

    /// <summary>
    /// The test address is not reachable from here.
    /// </summary>
    TestBlocked,

    /// <summary>
    /// It is not.
    /// </summary>
    Failed
}
