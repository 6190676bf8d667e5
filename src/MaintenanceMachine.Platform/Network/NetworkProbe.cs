using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using DnsClient;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Platform.SystemInfo;
using Microsoft.Win32;

namespace MaintenanceMachine.Platform.Network;

/// <summary>
/// Asks Windows about the network: the adapters (NetworkInformation for addresses, routers and DNS;
/// Windows' own adapter classes for what it leaves out), the Wi-Fi link, whether the user sits at the
/// PC, and the answers of the router, DNS servers and the internet.
/// </summary>
/// <remarks>
/// Every question has its own short time limit: one check asks up to ten of them, and a dead network
/// answers none. An unanswered question is a "no", never an exception.
/// </remarks>
public sealed partial class NetworkProbe : INetworkProbe
{
    /// <summary>
    /// Short enough that a check of up to ten questions still ends quickly on a dead network.
    /// </summary>
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PageWithin = TimeSpan.FromSeconds(5);

    /// <summary>The page behind Windows' own "internet" tick, and what it says when it is the real one.</summary>
    private static readonly Uri TestPage = new($"http://{NetworkDiagnosis.TestName}/connecttest.txt");
    private const string TestPageText = "Microsoft Connect Test";

    private const string Cim = @"root\StandardCimv2";
    private const uint Disabled = 3;                 // MSFT_NetAdapter.State
    private const uint MediaConnected = 1;           // MSFT_NetAdapter.MediaConnectState
    private const uint Native80211 = 9, WirelessLan = 1, Ethernet8023 = 14;   // NdisPhysicalMedium
    private const int RemoteSessionMetric = 0x1000;  // SM_REMOTESESSION
    private const ushort TypeA = 1;
    private const uint BypassCache = 0x8;            // DNS_QUERY_BYPASS_CACHE
    private const int FreeRecordList = 1;

    /// <summary>Redirects are left alone: a sign-in page answers the test page with one.</summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = PageWithin };

    /// <summary>
    /// Windows' adapter list, disabled ones included (NetworkInformation leaves those out), joined by
    /// interface GUID with what NetworkInformation knows of each, the default routes and metrics, and
    /// whether the DNS servers were set by hand.
    /// </summary>
    public IReadOnlyList<NetworkAdapter> Adapters()
    {
        // Keyed by interface GUID to join with MSFT_NetAdapter.InterfaceGuid. Case-insensitive
        // because the two sources need not spell the GUID in the same case.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => n.Id, StringComparer.OrdinalIgnoreCase);
        // Only IPv4 default routes. With several on one interface the lowest metric is kept, so
        // routes at 25 and 35 give 25.
        var routes = Query("SELECT InterfaceIndex, RouteMetric FROM MSFT_NetRoute WHERE DestinationPrefix = '0.0.0.0/0'",
                r => (Index: Convert.ToUInt32(r["InterfaceIndex"]), Metric: Convert.ToInt32(r["RouteMetric"])))
            .GroupBy(r => r.Index).ToDictionary(g => g.Key, g => g.Min(r => r.Metric));
        // AddressFamily 2 is IPv4. One metric per interface is kept, the first row's.
        var metrics = Query("SELECT InterfaceIndex, InterfaceMetric FROM MSFT_NetIPInterface WHERE AddressFamily = 2",
                r => (Index: Convert.ToUInt32(r["InterfaceIndex"]), Metric: Convert.ToInt32(r["InterfaceMetric"])))
            .GroupBy(r => r.Index).ToDictionary(g => g.Key, g => g.First().Metric);

        return Query("SELECT InterfaceGuid, Name, InterfaceDescription, InterfaceIndex, HardwareInterface, Virtual, State, " +
                     "MediaConnectState, NdisPhysicalMedium, ReceiveLinkSpeed FROM MSFT_NetAdapter", a =>
        {
            var id = (string)a["InterfaceGuid"]!;
            var index = Convert.ToUInt32(a["InterfaceIndex"]);
            // Null for adapters NetworkInformation doesn't list, disabled ones among them. Their
            // addresses, routers and DNS servers then come out empty, not null.
            var ip = interfaces.GetValueOrDefault(id)?.GetIPProperties();
            var state = Convert.ToUInt32(a["State"]);
            return new NetworkAdapter(
                id,
                (string)a["Name"]!,
                (string)a["InterfaceDescription"]!,
                Convert.ToUInt32(a["NdisPhysicalMedium"]) switch
                {
                    Native80211 or WirelessLan => AdapterKind.WiFi,
                    Ethernet8023 => AdapterKind.Ethernet,
                    _ => AdapterKind.Other,
                },
                IsHardware: a["HardwareInterface"] is true && a["Virtual"] is not true,
                IsEnabled: state != Disabled,
                IsUp: interfaces.GetValueOrDefault(id)?.OperationalStatus == OperationalStatus.Up,
                MediaConnected: Convert.ToUInt32(a["MediaConnectState"]) == MediaConnected,
                HasDefaultRoute: routes.ContainsKey(index),
                RouteMetric: routes.GetValueOrDefault(index),
                IPv4Addresses: ip?.UnicastAddresses.Select(u => u.Address).Where(IsIPv4).Select(x => x.ToString()).ToList() ?? [],
                Gateways: ip?.GatewayAddresses.Select(g => g.Address).Where(g => IsIPv4(g) && !g.Equals(IPAddress.Any)).Select(x => x.ToString()).ToList() ?? [],
                DnsServers: ip?.DnsAddresses.Where(IsIPv4).Select(x => x.ToString()).ToList() ?? [],
                DnsIsManual: DnsSetByHand(id),
                LinkSpeedBitsPerSecond: a["ReceiveLinkSpeed"] is ulong speed and > 0 and < long.MaxValue ? (long)speed : null,
                IsPresent: state != 0,
                InterfaceMetric: metrics.GetValueOrDefault(index));
        });
    }

    public WiFiInfo? WiFi(NetworkAdapter adapter) => adapter.Kind == AdapterKind.WiFi ? WlanSignal.Read(adapter.Id) : null;

    public bool IsRemoteSession => GetSystemMetrics(RemoteSessionMetric) != 0;

    public async Task<bool> PingAsync(string address, CancellationToken cancellationToken)
    {
        try
        {
            using var ping = new Ping();
            // A timeout comes back as a non-success status, not an exception. Caller cancellation
            // still throws.
            var reply = await ping.SendPingAsync(address, AnswerWithin, cancellationToken: cancellationToken);
            return reply.Status == IPStatus.Success;
        }
        catch (PingException)
        {
            return false;
        }
    }

    public async Task<bool> TcpConnectAsync(string address, int port, CancellationToken cancellationToken)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source keeps the caller's token in force and adds the two-second limit on
        // top.
        limit.CancelAfter(AnswerWithin);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(address, port, limit.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// A given server is asked straight, with no cache in between. The system's own resolver is asked
    /// past its cache: a remembered answer would pass the check while lookups are broken.
    /// </summary>
    public async Task<bool> ResolveAsync(string name, string? dnsServer, CancellationToken cancellationToken)
    {
        if (dnsServer is null)
        {
            try
            {
                // DnsQuery blocks, so it runs on the pool. After five seconds the wait ends with
                // false, but the native call keeps running in the background.
                return await Task.Run(() => AskWindows(name), cancellationToken).WaitAsync(PageWithin, cancellationToken);
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        // dnsServer must be an IP literal; IPAddress.Parse throws on anything else.
        var client = new LookupClient(new LookupClientOptions(IPAddress.Parse(dnsServer))
        {
            UseCache = false,
            Timeout = AnswerWithin,
            Retries = 0,
            ThrowDnsErrors = false,
        });
        try
        {
            var answer = await client.QueryAsync(name, QueryType.A, cancellationToken: cancellationToken);
            // An answer without A records counts as a failure, even one that isn't an error.
            return !answer.HasError && answer.Answers.ARecords().Any();
        }
        catch (DnsResponseException)
        {
            return false;
        }
    }

    /// <summary>
    /// The test page answering as itself is the internet; anything else answering is a sign-in page.
    /// When nothing answers, the public resolvers' web port tells a blocked test page from no internet.
    /// </summary>
    public async Task<InternetProbeResult> InternetAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await Http.GetAsync(TestPage, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // StartsWith, so anything after the text, such as a line break, doesn't matter. Any
            // other status, a redirect included, or other text means something else answered.
            return response.StatusCode == HttpStatusCode.OK && text.StartsWith(TestPageText, StringComparison.Ordinal)
                ? InternetProbeResult.Ok
                : InternetProbeResult.SignInPage;
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The first resolver that takes a connection settles it. The worst case adds two
            // seconds per resolver.
            foreach (var address in NetworkDiagnosis.PublicResolvers)
            {
                if (await TcpConnectAsync(address, 443, cancellationToken))
                {
                    return InternetProbeResult.TestBlocked;
                }
            }

            return InternetProbeResult.Failed;
        }
    }

    private static bool IsIPv4(IPAddress address) => address.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>Servers typed in by someone are kept in the adapter's NameServer value; ones from the router are not.</summary>
    private static bool DnsSetByHand(string id)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{id}");
        // A blank value counts as set by the router.
        return key?.GetValue("NameServer") is string servers && !string.IsNullOrWhiteSpace(servers);
    }

    private static List<T> Query<T>(string query, Func<IReadOnlyDictionary<string, object?>, T> read) =>
        new WindowsQueries().Query(Cim, query).Select(read).ToList();

    private static bool AskWindows(string name)
    {
        // The record list is freed whenever one was returned, whether the query succeeded or not.
        // Only the status is used.
        var status = DnsQuery(name, TypeA, BypassCache, 0, out var records, 0);
        if (records != 0)
        {
            DnsFree(records, FreeRecordList);
        }

        return status == 0;
    }

    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    [LibraryImport("dnsapi.dll", EntryPoint = "DnsQuery_W", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DnsQuery(string name, ushort type, uint options, nint extra, out nint results, nint reserved);

    [LibraryImport("dnsapi.dll")]
    private static partial void DnsFree(nint data, int freeType);
}
