namespace MaintenanceMachine.Core.Network;

/// <summary>
/// Chooses the adapter that the real internet traffic is leaving from.
///
/// A PC can have a dozen adapters enumerated; most are not hardware at all, and on a VPN
/// client's PC the busiest-looking one can be a dead virtual adapter. Picking the wrong one
/// makes an otherwise healthy PC look unplugged, so the choice gets its own tested class.
/// </summary>
public static class AdapterPicker
{
    /// <summary>
    /// What adapters that never carry internet traffic claim to be. Checked against what
    /// Windows reports, case-insensitively, because these turn up differently everywhere.
    /// </summary>
    private static readonly string[] VirtualMarkers =
    [
        // VPN clients and their drivers.
        "vpn", "tap-", "tap ", "tun", "tunnel", "wireguard", "nordlynx", "openvpn",
        "tailscale", "zerotier", "wintun",
        // Hyper-V, WSL and other host virtual switches.
        "hyper-v", "vethernet", "virtual", "vmware", "virtualbox", "wsl",
        // Loopback, capture drivers and tunnelling shims.
        "loopback", "npcap", "miniport", "bluetooth", "teredo", "isatap", "6to4", "kernel debug",
        // Firewall/VPN appliance clients (FortiClient, Cisco AnyConnect, Palo Alto, Juniper).
        "fortinet", "cisco anyconnect", "globalprotect", "pangp", "juniper",
    ];

    /// <summary>
    /// True when this adapter is one of the virtual ones that never face the network.
    ///
    /// Classified by what Windows reports rather than by checking <c>Present</c>, because a
    /// present adapter can still be disabled or unconfigured and the opposite mistake is
    /// just as likely: calling a plugged-in USB adapter virtual because it is not "Ethernet".
    /// </summary>
    public static bool IsVirtual(NetworkAdapter adapter)
    {
        // Anything Windows doesn't report as hardware is virtual, whatever its name.
        if (!adapter.IsHardware)
            return true;

        // Description and name are joined with a space and lowercased. So "tap " also matches a
        // description ending in "TAP" followed by the name.
        var text = (adapter.Description + " " + adapter.Name).ToLowerInvariant();
        // Substring match: a marker anywhere in the text is enough, so "virtual" inside a longer
        // word counts too.
        return VirtualMarkers.Any(text.Contains);
    }

    /// <summary>
    /// The adapters that could plausibly be carrying real traffic. Present and not virtual.
    /// </summary>
    public static IReadOnlyList<NetworkAdapter> Physical(IReadOnlyList<NetworkAdapter> adapters) =>
        adapters.Where(a => a.IsPresent && !IsVirtual(a) && a.Kind != AdapterKind.Other).ToList();

    /// <summary>
    /// The adapter to report as the PC's connection.
    ///
    /// The adapter whose <b>default route</b> is in use is the one traffic actually leaves
    /// by, so its own physical type is the honest answer: an adapter type is a label, and a
    /// VPN client can be carrying ordinary Ethernet as its routing value. Falls back to any
    /// adapter that has an address, and only then to any that is plugged in, so "unplugged"
    /// is never reported when there is a connection in use.
    ///
    /// An earlier version preferred a physical adapter over the routed one. On a split-tunnel
    /// VPN that reports an adapter nothing is using, and says "unplugged" on a PC that has
    /// internet access. Check the route first so that cannot happen again.
    /// </summary>
    public static NetworkAdapter? Pick(IReadOnlyList<NetworkAdapter> adapters)
    {
        var physical = Physical(adapters);

        // The routed adapter with the lowest metric wins. The fallbacks order by the AdapterKind
        // declaration order, so the earlier-declared kind wins. Null only when no physical adapter
        // is up.
        return physical.Where(a => a.IsUp && a.HasDefaultRoute).OrderBy(a => a.EffectiveMetric).FirstOrDefault()
               // No default route at all (a Wi-Fi that has joined but not given out an address
               // yet, say): fall back to any adapter with an address, then any plugged in.
               ?? physical.Where(a => a.IsUp && a.IPv4Addresses.Count > 0).OrderBy(a => a.Kind).FirstOrDefault()
               ?? physical.Where(a => a.IsUp).OrderBy(a => a.Kind).FirstOrDefault();
    }

    /// <summary>
    /// The active VPN adapter, if there is one.
    ///
    /// On a PC behind a VPN, it is usually the virtual adapter that carries the default
    /// route; the physical adapter still matters, because that decides whether the VPN can
    /// possibly connect at all.
    /// </summary>
    public static NetworkAdapter? ActiveVpn(IReadOnlyList<NetworkAdapter> adapters) =>
        adapters.Where(a => IsVirtual(a) && a.IsPresent && a.IsUp && a.HasDefaultRoute && IsVpnLike(a))
                .OrderBy(a => a.EffectiveMetric)
                .FirstOrDefault();

    private static bool IsVpnLike(NetworkAdapter adapter)
    {
        var text = (adapter.Description + " " + adapter.Name).ToLowerInvariant();
        // This list is separate from VirtualMarkers and narrower, so adding a marker there doesn't
        // make an adapter VPN-like here.
        return new[] { "vpn", "tap-", "tun", "tunnel", "wireguard", "nordlynx", "openvpn",
                       "tailscale", "zerotier", "wintun",
                       // FortiClient, Cisco AnyConnect, Palo Alto, Juniper.
                       "fortinet", "anyconnect", "globalprotect", "pangp", "juniper" }
               .Any(text.Contains);
    }
}
