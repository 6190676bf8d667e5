using System.Globalization;

namespace MaintenanceMachine.Core.Network;

/// <summary>The sentence for each <see cref="NetworkVerdict"/>.</summary>
/// <remarks>
/// In Core rather than the viewmodel so the wording is testable straight away,
/// and a future ticket reuses it with its own chrome.
///
/// Each sentence says what is wrong and what the customer can <i>do</i> about
/// it. "No default gateway" is true and useless; most of our callers will read
/// this out or hand the screen to one.
/// </remarks>
public static class NetworkText
{
    /// <summary>
    /// The headline and the sentence under it. Same shape as
    /// <see cref="Printers.PrinterText.Verdict"/>, so the pages read both the same way.
    /// </summary>
    public static (string Headline, string Explanation) Verdict(
        NetworkVerdict verdict, NetworkAdapter? adapter, NetworkAdapter? vpn)
    {
        // Any verdict not listed gets a generic headline with an empty explanation.
        return verdict switch
        {
            NetworkVerdict.Healthy =>
                ("Your connection is working",
                 vpn is null
                     ? "Every check passed: adapter, address, router, name lookups and internet."
                     : $"Every check passed, through your VPN ({vpn.Name})."),

            NetworkVerdict.NoAdapter =>
                ("No network adapter found",
                 "Windows can't see an Ethernet or Wi-Fi adapter, so there's nothing to connect with."),

            NetworkVerdict.AdapterDisabled =>
                ($"{adapter?.Name ?? "Your network adapter"} is turned off",
                 "It's disabled in Windows. Turning it back on usually brings the connection straight back."),

            NetworkVerdict.CableUnplugged =>
                ("The network cable isn't connected",
                 "The PC can't feel a cable connection to the router."),

            NetworkVerdict.WiFiNotConnected =>
                ("Wi-Fi isn't connected",
                 "Wi-Fi is on, but the PC isn't joined to a network."),

            NetworkVerdict.NoAddress =>
                ("Your router didn't give this PC an address",
                 "Without one, the PC can't talk to anything. Renewing the address usually fixes this."),

            NetworkVerdict.RouterUnreachable =>
                ("Your router isn't answering",
                 "The PC is connected, but the router doesn't respond, so nothing gets through."),

            NetworkVerdict.DnsFailing =>
                ("Name lookups (DNS) aren't working",
                 "The internet is there, but the servers that turn names like microsoft.com into addresses aren't answering, so websites won't load."),

            NetworkVerdict.SignInRequired =>
                ("This network wants you to sign in",
                 "Hotel, café and guest Wi-Fi often show a sign-in page before letting you online."),

            NetworkVerdict.NoInternet =>
                ("Your router can't reach the internet",
                 "Everything on this PC and up to the router works. The break is between the router and the internet."),

            _ => ("Something isn't right", string.Empty),
        };
    }

    /// <summary>
    /// One string per line, for the facts worth showing: the adapter, the Wi-Fi
    /// detail, the link speed.
    /// </summary>
    public static IEnumerable<string> AdapterDetails(NetworkAdapter adapter, WiFiInfo? wifi)
    {
        // Description is what it's called everywhere else Windows shows it.
        // Name is the short handle, and the page shows that as the line header.
        yield return adapter.Description;

        if (wifi is not null)
        {
            // With no known band there is no suffix: "Wi-Fi: Home, signal 72%". At 5.2 GHz it
            // reads "Wi-Fi: Home, signal 72%, 5 GHz". A null SSID shows "connected".
            var band = wifi.Band is null ? string.Empty : $", {wifi.Band}";
            yield return $"Wi-Fi: {wifi.Ssid ?? "connected"}, signal {wifi.SignalPercent}%{band}";
        }

        // A null, zero or negative speed leaves out the line entirely.
        if (adapter.LinkSpeedBitsPerSecond is { } speed and > 0)
            yield return $"Link speed: {Speed(speed)}";
    }

    /// <summary>1000000 to "1 Mbps", 1000000000 to "1 Gbps".</summary>
    public static string Speed(long bitsPerSecond)
    {
        // InvariantCulture keeps "." as the decimal point whatever the user's locale.
        // 2,500,000,000 gives "2.5 Gbps", and 1,000,000,000 gives "1 Gbps" because "0.#" drops a
        // trailing zero. Below that, 866,700,000 rounds to "867 Mbps".
        if (bitsPerSecond >= 1_000_000_000)
            return string.Create(CultureInfo.InvariantCulture, $"{bitsPerSecond / 1e9:0.#} Gbps");
        return string.Create(CultureInfo.InvariantCulture, $"{bitsPerSecond / 1e6:0} Mbps");
    }
}
