namespace MaintenanceMachine.Core.Network;

/// <summary>
/// Makes one change, on an explicit instruction.
/// </summary>
/// <remarks>
/// <para>
/// Everything that lists and decides things uses
/// <see cref="INetworkProbe"/>.
/// </para>
/// </remarks>
public interface INetworkFixer
{
    /// <summary>
    /// Clears Windows' copy of recent names.
    /// </summary>
    Task<FixOutcome> FlushDnsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Asks the DHCP server for the address again.
    /// </summary>
    /// <param name="adapter">The adapter whose lease is renewed.</param>
    Task<FixOutcome> RenewIpAsync(NetworkAdapter adapter, CancellationToken cancellationToken);

    /// <summary>
    /// Turns the adapter off and on again.
    /// </summary>
    Task<FixOutcome> RestartAdapterAsync(NetworkAdapter adapter, CancellationToken cancellationToken);

    /// <summary>
    /// Switches an adapter back on - the one that was turned off.
    /// </summary>
    Task<FixOutcome> EnableAdapterAsync(NetworkAdapter adapter, CancellationToken cancellationToken);

    /// <summary>
    /// Puts DNS back to what the router gives.
    /// </summary>
    Task<FixOutcome> SetDnsAutomaticAsync(NetworkAdapter adapter, CancellationToken cancellationToken);

    /// <summary>
    /// Puts DNS back to what a particular adapter had before an apply changed it.
    /// </summary>
    /// <param name="adapterId">The adapter whose DNS goes back.</param>
    /// <param name="servers">What it had - empty means automatic.</param>
    /// <remarks>
    /// <para>
    /// Named by id, so that an adapter renamed or reinstalled since it was
    /// changed is reported as not there, instead of the change being put back
    /// onto a different adapter that happens to share the name.
    /// </para>
    /// </remarks>
    Task<FixOutcome> SetDnsServersAsync(
        string adapterId,
        IReadOnlyList<string> servers,
        CancellationToken cancellationToken);

    /// <summary>
    /// Resets Winsock and IP - needs a restart after.
    /// </summary>
    Task<FixOutcome> ResetStackAsync(CancellationToken cancellationToken);
}
