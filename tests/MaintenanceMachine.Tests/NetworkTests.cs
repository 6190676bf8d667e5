using System.Net;
using System.Net.Sockets;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.App.ViewModels.Network;
using MaintenanceMachine.App.ViewModels.Repair;
using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Problems;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.Network;
using MaintenanceMachine.Platform.Problems;
using MaintenanceMachine.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace MaintenanceMachine.Tests;

/// <summary>
/// The network page as the program builds it, with only the Windows host replaced: the network as the probe
/// sees it, and ipconfig and netsh, which change that network as they would. The fixer and the stores are real.
/// </summary>
public sealed class NetworkTests
{
    /// <summary>
    /// These are exact command lines as RunAsync joins them: file name, a space, then arguments.
    /// RunAsync compares against AutomaticDns, and the adapter-restart test puts TurnOff into
    /// Failing.
    /// </summary>
    private const string AutomaticDns = "netsh.exe interface ipv4 set dnsservers name=\"Ethernet\" source=dhcp";
    private const string TurnOff = "netsh.exe interface set interface name=\"Ethernet\" admin=disabled";
    private const string TurnOn = "netsh.exe interface set interface name=\"Ethernet\" admin=enabled";

    public NetworkTests()
    {
        // Stores outlive a test; each test starts with none.
        Directory.CreateDirectory(JsonStore<DnsUndo>.Folder);
        // File.Delete does not throw for a missing file but does throw for a missing folder, which
        // is why the folder is created first.
        foreach (var file in new[] { "dns-undo.json", "last-network-check.json", "pending-network-check.json", "activity.jsonl" })
            File.Delete(Path.Combine(JsonStore<DnsUndo>.Folder, file));
    }

    [Fact]
    public async Task Dns_failing_on_hand_set_servers_is_checked_fixed_until_it_works_and_undone()
    {
        // Host defaults give hand-set DNS servers that never answer, while the router answers both
        // pings and lookups.
        var host = new Host();
        var vm = host.Build();

        await vm.OnShownAsync();
        Assert.True(vm.IsReady);   // nothing is checked until asked

        await vm.CheckCommand.ExecuteAsync(null);
        Assert.Equal(NetworkVerdict.DnsFailing, vm.Report!.Verdict);
        // Status texts in the view model's order: three passes, one problem and one check left
        // unrun.
        Assert.Equal(["OK", "OK", "OK", "Problem", "Not checked"], vm.Checks.Select(c => c.StatusText));
        Assert.Null(Card(vm, NetworkFix.DnsToAutomatic).BlockedReason);
        Assert.Equal("Not needed for this problem.", Card(vm, NetworkFix.EnableAdapter).BlockedReason);
        Assert.StartsWith("Name lookups (DNS) aren't working · checked just now", vm.LastCheckText);
        // Diagnosis used only the probe; no process command ran.
        Assert.Empty(host.Commands);

        await vm.FixItForMeCommand.ExecuteAsync(null);

        // Flushing alone leaves lookups failing because the hand-set servers still don't answer.
        // The switch to DHCP then makes RunAsync point the adapter at the router. With only two
        // attempts recorded, the three commands make up two attempts.
        Assert.Equal(["ipconfig.exe /flushdns", AutomaticDns, "ipconfig.exe /flushdns"], host.Commands);
        Assert.Equal("Fixed: \"Switch DNS back to automatic\" did it.", vm.Message);
        Assert.Equal(2, vm.Attempts.Count);
        Assert.True(vm.IsResults && vm.IsHealthy);
        Assert.All(vm.Checks, c => Assert.Equal(CheckStatus.Passed, c.Status));
        // The healthy verdict was written to disk and is read back through a fresh store instance.
        Assert.Equal(NetworkVerdict.Healthy, new LastNetworkCheckStore().Load()!.Verdict);
        Assert.Equal(ActivityKind.NetworkFix, Assert.Single(new ActivityLog().Read(DateTimeOffset.MinValue)).Kind);
        // Undo is offered because the switch replaced manually set servers.
        Assert.True(vm.CanUndoDns);

        // Clearing lets the next assertion see only the undo's commands.
        host.Commands.Clear();
        await vm.UndoDnsCommand.ExecuteAsync(null);

        // Undo trace: in RunAsync, "set" replaces the list with word 6, the first saved server.
        // "add" then appends word 5, the second, so both come back in their old order.
        Assert.Equal([
            "netsh.exe interface ipv4 set dnsservers name=\"Ethernet\" static 10.9.9.9 primary validate=no",
            "netsh.exe interface ipv4 add dnsservers name=\"Ethernet\" 10.9.9.8 index=2 validate=no",
            "ipconfig.exe /flushdns"], host.Commands);
        Assert.Equal(["10.9.9.9", "10.9.9.8"], host.Adapter.DnsServers);
        // The undo record is removed once used, and the report shows DNS failing again with the
        // old servers restored.
        Assert.Null(new DnsUndoStore().Load());
        Assert.False(vm.CanUndoDns);
        Assert.Equal(NetworkVerdict.DnsFailing, vm.Report.Verdict);
        // The gate is asked once for each changing action; the check itself never asks.
        Assert.Equal(["Network: Fix it for me", "Network: Undo DNS change"], host.Gate.Asked);
    }

    [Fact]
    public async Task Every_dns_lookup_failing_is_dns_failing_even_when_the_internet_answers()
    {
        // With Answering empty, lookups fail on every server. The internet result is varied to
        // show the verdict doesn't depend on it.
        foreach (var internet in new[] { InternetProbeResult.Ok, InternetProbeResult.TestBlocked })
        {
            var report = await new NetworkDiagnosis(new Host { Answering = [], Internet = internet }).RunAsync();

            Assert.Equal(NetworkVerdict.DnsFailing, report.Verdict);
            Assert.Equal(CheckStatus.Failed, report.Checks.Single(c => c.Check == NetworkCheck.Dns).Status);
            Assert.Equal(CheckStatus.Passed, report.Checks.Single(c => c.Check == NetworkCheck.Internet).Status);
            Assert.Contains(NetworkFix.DnsToAutomatic, NetworkFixPlanner.Plan(report));
        }
    }

    [Fact]
    public async Task A_remote_session_is_offered_no_fix_that_drops_it_and_such_a_fix_is_refused()
    {
        // Remote makes the host report a Remote Desktop session.
        var host = new Host { Remote = true };
        var vm = host.Build();
        await vm.CheckCommand.ExecuteAsync(null);

        Assert.True(vm.IsRemoteSession);
        // Every fix the planner marks as disconnecting carries the same blocked reason on its
        // card.
        Assert.All(NetworkFixPlanner.DisconnectsRemoteSession,
            f => Assert.Equal("Not offered in a Remote Desktop session: it would disconnect you.", Card(vm, f).BlockedReason));

        // Running such a fix by its name string is still refused, and nothing reaches the process
        // runner.
        await vm.RunFixCommand.ExecuteAsync("RestartAdapter");

        Assert.Equal("Not run: this would disconnect your Remote Desktop session.", vm.Message);
        Assert.Empty(host.Commands);
    }

    [Fact]
    public async Task The_reset_runs_only_after_a_restore_point_and_then_asks_for_the_restart()
    {
        // With the restore point failing, the reset must not run, no restart is requested and no
        // recheck is stored.
        var host = new Host { RestorePoint = RestorePointResult.Failed };
        var vm = host.Build();
        await vm.CheckCommand.ExecuteAsync(null);

        await vm.RunFixCommand.ExecuteAsync("ResetStack");
        Assert.StartsWith("Not run: a restore point couldn't be made first.", vm.Message);
        Assert.Empty(host.Commands);
        Assert.Empty(host.Restarts);
        Assert.Null(new PendingNetworkCheckStore().Load());

        // RestorePoint has a setter so the same view model can retry with success.
        host.RestorePoint = RestorePointResult.Created;
        await vm.RunFixCommand.ExecuteAsync("ResetStack");

        Assert.Equal(["netsh.exe winsock reset", "netsh.exe int ip reset"], host.Commands);
        // Two, because CreateAsync counts the failed attempt as well as the successful one.
        Assert.Equal(2, host.RestorePoints);
        // ConfirmAndRestartAsync records the reason and returns false, so the test process never
        // restarts and the pending recheck stays.
        Assert.Equal(["to finish the network reset"], host.Restarts);
        Assert.True(vm.HasPendingCheck);
        Assert.NotNull(new PendingNetworkCheckStore().Load());
        Assert.Equal(ActivityKind.NetworkReset, Assert.Single(new ActivityLog().Read(DateTimeOffset.MinValue)).Kind);
        Assert.Equal("Restart whenever you're ready. The connection is checked again after the restart.", vm.Message);
    }

    [Fact]
    public async Task The_connection_is_checked_again_by_itself_once_the_pc_has_restarted_after_a_reset()
    {
        // The reset was an hour ago and the last boot two hours ago. Booting before the reset
        // means no restart has happened yet, so showing the page only waits.
        var resetAt = DateTimeOffset.UtcNow.AddHours(-1);
        new PendingNetworkCheckStore().Save(new PendingNetworkCheck(resetAt));
        var host = new Host { LastBoot = resetAt.AddHours(-1) };
        var vm = host.Build();

        await vm.OnShownAsync();
        Assert.True(vm.IsReady && vm.HasPendingCheck);

        // The boot now falls five minutes after the reset, so the next OnShownAsync runs the check
        // itself.
        host.LastBoot = resetAt.AddMinutes(5);
        await vm.OnShownAsync();

        Assert.True(vm.IsResults);
        Assert.Equal("Checked again after the network reset and restart.", vm.Message);
        Assert.False(vm.HasPendingCheck);
        Assert.Null(new PendingNetworkCheckStore().Load());

        // A reset never followed by a restart is forgotten after a week, unchecked.
        new PendingNetworkCheckStore().Save(new PendingNetworkCheck(DateTimeOffset.UtcNow.AddDays(-8)));
        // The record is eight days old, past a week. The boot is still later than it, yet the
        // record is dropped with no check.
        vm = host.Build();
        await vm.OnShownAsync();
        Assert.True(vm.IsReady && !vm.HasPendingCheck);
        Assert.Null(new PendingNetworkCheckStore().Load());
    }

    [Fact]
    public async Task An_unlicensed_gate_changes_nothing_from_any_button_but_the_check_runs()
    {
        // The gate is unlicensed and a DNS undo record is saved, so every changing button has
        // something it could do.
        var host = new Host(licensed: false);
        new DnsUndoStore().Save(new DnsUndo(host.Adapter.Id, "Ethernet", ["10.0.0.1"], DateTimeOffset.UtcNow));
        var vm = host.Build();

        await vm.CheckCommand.ExecuteAsync(null);
        await vm.FixItForMeCommand.ExecuteAsync(null);
        await vm.RunFixCommand.ExecuteAsync("FlushDns");
        await vm.RunFixCommand.ExecuteAsync("ResetStack");
        await vm.UndoDnsCommand.ExecuteAsync(null);

        Assert.Equal(NetworkVerdict.DnsFailing, vm.Report!.Verdict);
        // Four questions, one each for fix-it, flush, reset and undo; the check is not among them.
        Assert.Equal(4, host.Gate.Asked.Count);
        Assert.Empty(host.Commands);
        // The restore point is never attempted, so the gate stops the reset before that step.
        Assert.Equal(0, host.RestorePoints);
        // The refused undo leaves its record in place.
        Assert.NotNull(new DnsUndoStore().Load());
        Assert.Empty(new ActivityLog().Read(DateTimeOffset.MinValue));
    }

    [Fact]
    public async Task The_fixer_switches_the_adapter_back_on_when_turning_it_off_fails_and_undoes_onto_no_other_adapter()
    {
        var host = new Host();
        host.Failing.Add(TurnOff);
        // The fixer is built directly on the Host as probe and process runner, with no view model
        // or gate.
        var fixer = new NetworkFixer(host, host);

        var outcome = await fixer.RestartAdapterAsync(host.Adapter, CancellationToken.None);
        // Turning off fails with exit code 1, yet the turn-on still runs, so the adapter isn't
        // left disabled.
        Assert.Equal([TurnOff, TurnOn], host.Commands);
        // The summary carries the tool's output with its surrounding line breaks removed.
        Assert.Equal(new FixOutcome(false, "Ethernet couldn't be turned off and on: The requested operation requires elevation."), outcome);

        // No listed adapter has this id, so the fixer refuses without running netsh and the
        // command count stays at two.
        var gone = await fixer.SetDnsServersAsync("{00000000-0000-0000-0000-000000000002}", ["10.9.9.9"], CancellationToken.None);
        Assert.False(gone.Succeeded);
        Assert.Contains("isn't there any more", gone.Summary);
        Assert.Equal(2, host.Commands.Count);
    }

    [Fact]
    public async Task The_real_probe_connects_only_to_a_port_that_listens_on_this_machine()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var probe = new NetworkProbe();

        Assert.True(await probe.TcpConnectAsync("127.0.0.1", port, CancellationToken.None));
        // Once Stop is called nothing listens, so the same connect must now fail.
        listener.Stop();
        Assert.False(await probe.TcpConnectAsync("127.0.0.1", port, CancellationToken.None));
    }

    /// <summary>
    /// Single throws unless exactly one card exists for the fix.
    /// </summary>
    private static NetworkFixCard Card(NetworkViewModel vm, NetworkFix fix) => vm.Fixes.Single(c => c.Fix == fix);

    /// <summary>
    /// The Windows host: one Ethernet adapter with hand-set DNS servers that don't answer, a router that
    /// answers pings and hands out a DNS server that does, and ipconfig and netsh changing that adapter.
    /// </summary>
    private sealed class Host(bool licensed = true) : INetworkProbe, IProcessRunner, IRestorePoint, IRestartService, IBootClock
    {
        /// <summary>
        /// The router answers pings and lookups, and is the server DHCP hands out after the switch
        /// to automatic.
        /// </summary>
        private const string Router = "192.168.1.1";

        public LicenseGateDouble Gate { get; } = new(licensed);
        public List<string> Commands { get; } = [];
        public HashSet<string> Failing { get; } = [];
        public List<string> Restarts { get; } = [];
        /// <summary>
        /// The default answering set leaves out the adapter's two hand-set servers.
        /// </summary>
        public HashSet<string> Answering { get; init; } = [Router, "1.1.1.1", "8.8.8.8"];
        public InternetProbeResult Internet { get; init; } = InternetProbeResult.Ok;
        public bool Remote { get; init; }
        public RestorePointResult RestorePoint { get; set; } = RestorePointResult.Created;
        public int RestorePoints { get; private set; }
        public DateTimeOffset LastBoot { get; set; } = DateTimeOffset.UtcNow.AddDays(-1);

        /// <summary>
        /// The setter is private, so only RunAsync replaces the adapter, always through a with
        /// copy.
        /// </summary>
        public NetworkAdapter Adapter { get; private set; } = new(
            "{00000000-0000-0000-0000-000000000001}", "Ethernet", "Realtek PCIe GbE Family Controller", AdapterKind.Ethernet,
            IsHardware: true, IsEnabled: true, IsUp: true, MediaConnected: true, HasDefaultRoute: true, RouteMetric: 0,
            IPv4Addresses: ["192.168.1.20"], Gateways: [Router], DnsServers: ["10.9.9.9", "10.9.9.8"], DnsIsManual: true);

        /// <summary>
        /// When one service is resolved, the last registration wins, so the Host and Gate replace
        /// any earlier ones for these interfaces.
        /// </summary>
        public NetworkViewModel Build() =>
            new ServiceCollection().AddLogging().AddWindowsRepair().AddNetwork()
                .AddSingleton<INetworkProbe>(this).AddSingleton<IProcessRunner>(this).AddSingleton<IRestorePoint>(this)
                .AddSingleton<IRestartService>(this).AddSingleton<IBootClock>(this).AddSingleton<ILicenseGate>(Gate)
                .BuildServiceProvider().GetRequiredService<NetworkViewModel>();

        public IReadOnlyList<NetworkAdapter> Adapters() => [Adapter];
        public WiFiInfo? WiFi(NetworkAdapter adapter) => null;
        public bool IsRemoteSession => Remote;
        /// <summary>
        /// Only the router answers pings, and TCP connects always fail.
        /// </summary>
        public Task<bool> PingAsync(string address, CancellationToken cancellationToken) => Task.FromResult(address == Router);
        public Task<bool> TcpConnectAsync(string address, int port, CancellationToken cancellationToken) => Task.FromResult(false);
        /// <summary>
        /// A lookup succeeds only when sent to a server in Answering; with no server given it
        /// fails.
        /// </summary>
        public Task<bool> ResolveAsync(string name, string? dnsServer, CancellationToken cancellationToken) =>
            Task.FromResult(dnsServer is not null && Answering.Contains(dnsServer));
        public Task<InternetProbeResult> InternetAsync(CancellationToken cancellationToken) => Task.FromResult(Internet);

        /// <summary>Records the command and does to the adapter what netsh would.</summary>
        public Task<int> RunAsync(ToolCommand command, Action<string> onOutput, CancellationToken cancellationToken)
        {
            // Joined the same way as the constants at the top, so plain string comparison matches
            // them.
            var line = command.FileName + " " + command.Arguments;
            Commands.Add(line);
            // A failing command prints an elevation message wrapped in line breaks and exits with
            // 1, changing nothing.
            if (Failing.Contains(line))
            {
                onOutput("\r\nThe requested operation requires elevation.\r\n\r\n");
                return Task.FromResult(1);
            }

            // AutomaticDns also contains "set dnsservers", so it must be tested first.
            var words = command.Arguments.Split(' ');
            if (line == AutomaticDns)
                Adapter = Adapter with { DnsServers = [Router], DnsIsManual = false };
            else if (command.Arguments.Contains("set dnsservers"))
                Adapter = Adapter with { DnsServers = [words[6]], DnsIsManual = true };
            else if (command.Arguments.Contains("add dnsservers"))
                Adapter = Adapter with { DnsServers = [.. Adapter.DnsServers, words[5]] };
            // Flushes, resets and turning the interface on or off succeed without changing the
            // adapter.
            return Task.FromResult(0);
        }

        public Task<(RestorePointResult Result, string? Message)> CreateAsync(string description, CancellationToken cancellationToken)
        {
            // Counts every attempt, failed or not.
            RestorePoints++;
            // A failure comes with a message; success comes with none.
            return Task.FromResult<(RestorePointResult, string?)>((RestorePoint, RestorePoint == RestorePointResult.Failed ? "The service is busy." : null));
        }

        public Task<bool> ConfirmAndRestartAsync(string reason)
        {
            Restarts.Add(reason);
            return Task.FromResult(false);
        }
    }
}
