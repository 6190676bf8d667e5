using System.Collections.Generic;

namespace MaintenanceMachine.Core.Network;

/// A network interface as it stands on the machine.
///
/// This is the shape a raw snapshot from the operating system is
/// normalised into, so the diagnosis logic is plain data in and plain
/// data out and can be exercised without touching a real adapter.
public sealed record NetworkAdapter(
    string Id,
    string Name,
    string Description,
    AdapterKind Kind,
    bool IsHardware,
    bool IsEnabled,
    bool IsUp,
    bool MediaConnected,
    bool HasDefaultRoute,
    int RouteMetric,
    IReadOnlyList<string> IPv4Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    bool DnsIsManual,
    long? LinkSpeedBitsPerSecond = null,
    bool IsPresent = true,
    int InterfaceMetric = 0)
{
    /// The route metric Windows actually compares, interface plus route.
    ///
    /// Route selection adds the two, and a manually assigned interface
    /// metric can decide which adapter wins the choice.
    public long EffectiveMetric => (long)RouteMetric + InterfaceMetric;
}

/// Details of the wireless link, never the credentials.
public sealed record WiFiInfo(string? Ssid, int SignalPercent, double? FrequencyGHz)
{
    /// Groups the reported centre frequency into the bands people talk about,
    /// or null when no frequency is known.
    public string? Band => FrequencyGHz switch
    {
        null => null,
        < 3 => "2.4 GHz",
        < 5.9 => "5 GHz",
        _ => "6 GHz",
    };

    /// True when the signal is weaker than is worth troubleshooting around.
    public bool IsWeak => SignalPercent < 40;
}

/// The result of one check.
public sealed record CheckResult(
    NetworkCheck Check,
    CheckStatus Status,
    string Summary,
    IReadOnlyList<string> Details);
