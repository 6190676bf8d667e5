using MaintenanceMachine.Core.Progress;

namespace MaintenanceMachine.Core.Network;

/// <summary>
/// One update about a single network check, for a screen showing the checks ticking over (or going red as they finish).
/// </summary>
/// <param name="Check">The check this is about.</param>
/// <param name="Status">Still running, or how it finished.</param>
/// <param name="Result">The detail shared by the report once the check has finished; <c>null</c> while it's <see cref="CheckStatus.Running"/>.</param>
public sealed record CheckUpdate(NetworkCheck Check, CheckStatus Status, CheckResult? Result = null);

/// <summary>
/// Works out why the PC has no internet, walking from the network adapter outwards.
/// </summary>
/// <remarks>
/// <para>The walk matters: each step decides what the next one is worth asking, and the first one to fail becomes the verdict. Asking only "can the internet be reached?" would say that it can't, which is the one answer that helps nobody: it doesn't say whether the cable is out, the Wi-Fi has the wrong password, a firewall is blocking things, or the name lookups are the problem.</para>
/// <para>Retrying a failed lookup of <see cref="TestName"/> against a public DNS server separates "DNS is broken" from "there's no internet". And loading Microsoft's connection test page, the one behind the network icon's tick, tells a hotel Wi-Fi sign-in page apart from the real thing.</para>
/// </remarks>
public sealed class NetworkDiagnosis
{
    private readonly INetworkProbe probe;

    /// <summary>The name Windows checks for its "internet" tick.</summary>
    public const string TestName = "www.msftconnecttest.com";

    /// <summary>Unused documentation-only address (RFC 5737), asked of when the DNS servers were set by hand: if an answer comes back anyway, something on the path answers every DNS lookup itself.</summary>
    public const string InterceptionTestServer = "203.0.113.53";

    /// <summary>Public resolvers a DNS failure is retried against, so "your DNS servers are broken" can be told apart from "there's no internet".</summary>
    public static readonly string[] PublicResolvers = ["1.1.1.1", "8.8.8.8"];

    /// <summary>The checks in the order they run.</summary>
    public static IReadOnlyList<NetworkCheck> Steps { get; } =
    [
        NetworkCheck.Adapter,
        NetworkCheck.Address,
        NetworkCheck.Router,
        NetworkCheck.Dns,
        NetworkCheck.Internet,
    ];

    public NetworkDiagnosis(INetworkProbe probe) => this.probe = probe;

    /// <summary>
    /// Runs the walk outwards from the adapter.
    /// </summary>
    /// <param name="progress">Reports which step is running; those are the ticks.</param>
    /// <param name="checks">Shows the checks one by one, so the user can see the PC trying instead of a wait.</param>
    public async Task<NetworkReport> RunAsync(
        IProgress<OperationProgress>? progress = null,
        IProgress<CheckUpdate>? checks = null,
        CancellationToken cancellationToken = default)
    {
        // Filled in recording order. Conclude sorts it by check.
        var results = new List<CheckResult>();

        void Starting(NetworkCheck check, string stage)
        {
            // Example: Address is index 1 of 5 steps, so it reports 20% and "Step 2 of 5".
            var index = Steps.ToList().IndexOf(check);
            checks?.Report(new CheckUpdate(check, CheckStatus.Running));
            progress?.Report(new OperationProgress(stage, index * 100.0 / Steps.Count, StepLabel: $"Step {index + 1} of {Steps.Count}"));
        }

        CheckResult Record(NetworkCheck check, CheckStatus status, string summary, params string[] details)
        {
            var result = new CheckResult(check, status, summary, details);
            results.Add(result);
            checks?.Report(new CheckUpdate(check, status, result));
            return result;
        }

        NetworkReport Conclude(
            NetworkVerdict verdict,
            NetworkAdapter? adapter,
            WiFiInfo? wifi,
            NetworkAdapter? vpn,
            params UserAdvice[] advice)
        {
            // Every step never recorded gets a Skipped row, so a report always has one row per
            // step. Each return path goes through here exactly once.
            foreach (var check in Steps.Where(s => results.All(r => r.Check != s)))
                Record(check, CheckStatus.Skipped, "Not checked", "An earlier step has to work first.");

            progress?.Report(new OperationProgress("Finished", 100));

            var (summary, explanation) = NetworkText.Verdict(verdict, adapter, vpn);
            var advice2 = advice.ToList();
            // The VPN hint goes first, and only when something is wrong.
            if (vpn is not null && verdict != NetworkVerdict.Healthy)
                advice2.Insert(0, new UserAdvice($"A VPN ({vpn.Name}) is connected. Disconnect it and check again to see whether the VPN is the problem."));
            // Weak-signal advice is added even to a healthy verdict. The 5 GHz hint needs the band
            // text to be exactly "2.4 GHz".
            if (wifi is not null && wifi.IsWeak)
            {
                var band = wifi.Band == "2.4 GHz" ? " or switch to its 5 GHz network" : string.Empty;
                advice2.Add(new UserAdvice(
                    $"Your Wi-Fi signal is weak ({wifi.SignalPercent}%). Move closer to the router{band}."));
            }

            return new NetworkReport(
                verdict,
                summary,
                explanation,
                results.OrderBy(r => r.Check).ToList(),
                adapter,
                wifi,
                vpn,
                advice2,
                probe.IsRemoteSession);
        }

        // The adapter: is there one, and is it switched on and connected?
        Starting(NetworkCheck.Adapter, "Finding your network adapter");
        // Enumeration runs off the calling thread. The token only stops it before it starts.
        var all = await Task.Run(probe.Adapters, cancellationToken);
        // The VPN is found before the pick, so every verdict, including early ones, can mention
        // it.
        var vpn = AdapterPicker.ActiveVpn(all);
        var adapter = AdapterPicker.Pick(all);

        // No usable adapter. The order below decides the verdict: none at all, then Wi-Fi on but
        // not connected, then turned off, then cable.
        if (adapter is null)
        {
            var physical = AdapterPicker.Physical(all);
            if (physical.Count == 0)
            {
                Record(NetworkCheck.Adapter, CheckStatus.Failed,
                    "No network adapter found",
                    "Windows doesn't see any Ethernet or Wi-Fi adapter. Its driver may be missing.");
                return Conclude(NetworkVerdict.NoAdapter, adapter: null, wifi: null, vpn,
                    new UserAdvice("Check Device Manager for a network adapter with a warning sign, or reinstall its driver from the PC maker's website."));
            }

            // An enabled Wi-Fi adapter reaches here only when it isn't up. It wins even if another
            // adapter is disabled.
            var wifiAdapter = physical.FirstOrDefault(a => a.Kind == AdapterKind.WiFi && a.IsEnabled);
            if (wifiAdapter is not null)
            {
                Record(NetworkCheck.Adapter, CheckStatus.Failed,
                    "Wi-Fi isn't connected",
                    $"{wifiAdapter.Description} is on but not connected to a network.");
                return Conclude(NetworkVerdict.WiFiNotConnected, wifiAdapter, null, vpn,
                    new UserAdvice("Click the network icon by the clock and connect to your Wi-Fi. If Airplane mode is on, turn it off."));
            }

            var disabled = physical.Where(a => !a.IsEnabled).ToList();
            // "Turned off" is chosen only when no enabled adapter has a connection.
            if (disabled.Count > 0 && physical.All(a => !a.IsEnabled || !a.MediaConnected))
            {
                // A disabled Wi-Fi adapter is named before a disabled wired one.
                var target = disabled.OrderBy(a => a.Kind == AdapterKind.WiFi ? 0 : 1).First();
                Record(NetworkCheck.Adapter, CheckStatus.Failed,
                    $"{target.Name} is turned off",
                    $"{target.Description} is disabled in Windows.");
                return Conclude(NetworkVerdict.AdapterDisabled, target, null, vpn,
                    (physical.Any(a => a.IsEnabled && a.Kind == AdapterKind.Ethernet)
                        ? [new UserAdvice("If you use a network cable, check that it's plugged in firmly at both ends: the PC and the router.")]
                        : Array.Empty<UserAdvice>()));
            }

            // physical is non-empty here, so the fallback to the first entry always exists.
            var unplugged = physical.FirstOrDefault(a => a.IsEnabled) ?? physical[0];
            Record(NetworkCheck.Adapter, CheckStatus.Failed,
                "The network cable isn't connected",
                $"{unplugged.Description} has no cable connection.");
            return Conclude(NetworkVerdict.CableUnplugged, unplugged, null, vpn,
                new UserAdvice("Check that the network cable is plugged in firmly at both ends: the PC and the router. Try another port on the router or another cable."));
        }

        // Wi-Fi statistics take a moment, so they're only asked for a Wi-Fi adapter.
        var wifi = adapter.Kind == AdapterKind.WiFi
            ? await Task.Run(() => probe.WiFi(adapter), cancellationToken)
            : null;

        Record(NetworkCheck.Adapter, CheckStatus.Passed,
            $"Using {adapter.Name}", NetworkText.AdapterDetails(adapter, wifi).ToArray());

        // The address and the router: was the computer handed a place on the network?
        Starting(NetworkCheck.Address, "Checking your network address");
        // Self-assigned 169.254 addresses don't count as being given an address.
        var addresses = adapter.IPv4Addresses.Where(ip => !ip.StartsWith("169.254.", StringComparison.Ordinal)).ToList();
        // Both an address and a router address are needed to go on.
        if (addresses.Count == 0 || adapter.Gateways.Count == 0)
        {
            var madeUp = adapter.IPv4Addresses.Any(ip => ip.StartsWith("169.254.", StringComparison.Ordinal));
            Record(NetworkCheck.Address, CheckStatus.Failed,
                "The router didn't give this PC an address",
                madeUp
                    ? "Windows made up its own address (169.254…), which happens when the router doesn't answer."
                    : "There's no network address or router address.");
            return Conclude(NetworkVerdict.NoAddress, adapter, wifi, vpn,
                new UserAdvice("If fixing doesn't help, restart your router: unplug it for 30 seconds, plug it back in and wait two minutes."));
        }

        // Only the first router address is probed.
        var gateway = adapter.Gateways[0];
        Record(NetworkCheck.Address, CheckStatus.Passed,
            $"Address {addresses[0]}", $"Router: {gateway}");

        Starting(NetworkCheck.Router, "Checking your router");
        // Stops at the first answer: ping first, then ports 53, 80 and 443.
        var routerAnswered =
            await probe.PingAsync(gateway, cancellationToken) ||
            // Many routers ignore ping, so their DNS and web ports are tried too.
            await probe.TcpConnectAsync(gateway, 53, cancellationToken) ||
            await probe.TcpConnectAsync(gateway, 80, cancellationToken) ||
            await probe.TcpConnectAsync(gateway, 443, cancellationToken);

        // A silent router is only a Warning, so the walk goes on to DNS and internet.
        Record(NetworkCheck.Router,
            routerAnswered ? CheckStatus.Passed : CheckStatus.Warning,
            routerAnswered ? "Your router answered" : "Your router didn't answer",
            routerAnswered
                ? $"{gateway} is reachable."
                : "Some routers ignore these checks, so the next steps decide.");

        // DNS: can the test name be looked up with the adapter's DNS servers?
        Starting(NetworkCheck.Dns, "Checking name lookups (DNS)");
        var servers = adapter.DnsServers;

        // With no servers listed, the system's resolver is asked. Otherwise one answering server
        // is enough.
        var dnsWorked = servers.Count == 0
            ? await probe.ResolveAsync(TestName, null, cancellationToken)
            : await AnyAsync(servers, server => probe.ResolveAsync(TestName, server, cancellationToken));

        if (dnsWorked)
        {
            var details = new List<string> { servers.Count == 0 ? "Windows' DNS answered." : $"DNS server: {string.Join(", ", servers)}" };

            // Servers set by hand are only worth something if the lookups reach them: an address with no DNS server behind it answering anyway means something on the path answers them itself.
            if (adapter.DnsIsManual && await probe.ResolveAsync(TestName, InterceptionTestServer, cancellationToken))
                details.Add("Your router or provider answers all DNS lookups itself, so the DNS servers set on this PC aren't the ones actually used.");
            Record(NetworkCheck.Dns, CheckStatus.Passed, "Name lookups work", details.ToArray());
        }
        // The servers didn't answer. Before blaming the network, see whether the computer is the odd one out: a public resolver is the difference between "fix your DNS servers" and "there's no internet".
        else if (await AnyAsync(PublicResolvers, server => probe.ResolveAsync(TestName, server, cancellationToken)))
        {
            Record(NetworkCheck.Dns, CheckStatus.Failed,
                "Your DNS servers aren't answering",
                $"{(servers.Count == 0 ? "Windows' DNS" : string.Join(", ", servers))} didn't answer, but a public DNS server did.",
                adapter.DnsIsManual ? "These DNS servers were set by hand." : "These DNS servers come from your router.");
            return Conclude(NetworkVerdict.DnsFailing, adapter, wifi, vpn,
                adapter.DnsIsManual ? [] : [new UserAdvice("If fixing doesn't help, restart your router: it's the one handing out these DNS servers.")]);
        }
        else
            Record(NetworkCheck.Dns, CheckStatus.Failed,
                "Name lookups don't work",
                "Neither your DNS servers nor a public DNS server answered.");

        // The internet itself, last.
        // Reached while every name lookup failed, it is DNS that fails, not a healthy connection: websites won't load by name.
        Starting(NetworkCheck.Internet, "Checking internet access");
        switch (await probe.InternetAsync(cancellationToken))
        {
            case InternetProbeResult.Ok:
                Record(NetworkCheck.Internet, CheckStatus.Passed,
                    "The internet is reachable",
                    "Microsoft's connection test page loaded.");
                // The internet answering while every lookup failed still gives DnsFailing.
                return Conclude(dnsWorked ? NetworkVerdict.Healthy : NetworkVerdict.DnsFailing, adapter, wifi, vpn);

            // A blocked test page is treated as reachable, with the same verdict as Ok.
            case InternetProbeResult.TestBlocked:
                Record(NetworkCheck.Internet, CheckStatus.Passed,
                    "The internet is reachable",
                    "Microsoft's connection test page didn't load (something on this network may block it), but other internet addresses answered.");
                return Conclude(dnsWorked ? NetworkVerdict.Healthy : NetworkVerdict.DnsFailing, adapter, wifi, vpn);

            case InternetProbeResult.SignInPage:
                Record(NetworkCheck.Internet, CheckStatus.Failed,
                    "This network wants you to sign in",
                    "A sign-in or welcome page answered instead of the internet.");
                return Conclude(NetworkVerdict.SignInRequired, adapter, wifi, vpn,
                    new UserAdvice("Open your web browser: the network's sign-in page should appear. If it doesn't, try going to http://neverssl.com."));

            default:
                Record(NetworkCheck.Internet, CheckStatus.Failed,
                    "The internet isn't reachable",
                    "Microsoft's connection test page didn't load.");
                // Whether the router answered decides between blaming the provider and blaming the
                // router.
                return Conclude(
                    routerAnswered ? NetworkVerdict.NoInternet : NetworkVerdict.RouterUnreachable,
                    adapter, wifi, vpn,
                    routerAnswered
                        ? [new UserAdvice("Restart your router and modem: unplug them for 30 seconds, plug them back in and wait two minutes."),
                           new UserAdvice("If that doesn't help, check your internet provider's status page or call them: the problem is likely on their side.")]
                        : [new UserAdvice("Restart your router: unplug it for 30 seconds, plug it back in and wait two minutes."),
                           new UserAdvice(adapter.Kind == AdapterKind.WiFi
                               ? "Move closer to the router, or try a network cable."
                               : "Try another cable or another port on the router.")]);
        }
    }

    /// <summary>
    /// Asks each server in turn and stops at the first that answers: fallbacks, not every alternative needing to agree.
    /// </summary>
    private static async Task<bool> AnyAsync(IEnumerable<string> items, Func<string, Task<bool>> test)
    {
        // Asked one at a time, in order. An empty list gives false.
        foreach (var item in items)
            if (await test(item)) return true;
        return false;
    }
}
