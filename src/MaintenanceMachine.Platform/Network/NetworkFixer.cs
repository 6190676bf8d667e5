using MaintenanceMachine.Core.Network;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Platform.Network;

/// <summary>
/// Makes the network changes with Windows' own ipconfig and netsh, judged by their exit codes because
/// their text is in the PC's language.
/// </summary>
/// <remarks>
/// <para>Each change finds its adapter again by id and uses the name it has now: netsh and ipconfig
/// know adapters by name, and an adapter renamed or removed since the check must not be mistaken for
/// another of the same name.</para>
/// <para>Turning an adapter off always turns it back on, whatever happens in between.</para>
/// </remarks>
public sealed class NetworkFixer(IProcessRunner runner, INetworkProbe probe) : INetworkFixer
{
    /// <summary>How long an adapter switched on again gets to come back up, as the explainer promises.</summary>
    private static readonly TimeSpan ComeBackWithin = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LookAgainEvery = TimeSpan.FromSeconds(1);

    public async Task<FixOutcome> FlushDnsAsync(CancellationToken cancellationToken)
    {
        // Success is judged by the exit code alone.
        var run = await RunAsync("ipconfig.exe", "/flushdns", cancellationToken);
        return run.Exit == 0
            ? new FixOutcome(true, "The DNS cache was cleared.")
            : Failed("The DNS cache couldn't be cleared", run);
    }

    public async Task<FixOutcome> RenewIpAsync(NetworkAdapter adapter, CancellationToken cancellationToken)
    {
        if (await FindAsync(adapter.Id, cancellationToken) is not { } current)
        {
            return Gone(adapter.Name);
        }

        // Handing back fails when there is no lease to hand back (a made-up 169.254 address); the renew decides.
        await RunAsync("ipconfig.exe", $"/release \"{current.Name}\"", cancellationToken);
        var renew = await RunAsync("ipconfig.exe", $"/renew \"{current.Name}\"", cancellationToken);
        return renew.Exit == 0
            ? new FixOutcome(true, $"{current.Name} got a new address from the router.")
            : Failed($"{current.Name} didn't get a new address", renew);
    }

    public async Task<FixOutcome> RestartAdapterAsync(NetworkAdapter adapter, CancellationToken cancellationToken)
    {
        if (await FindAsync(adapter.Id, cancellationToken) is not { } current)
        {
            return Gone(adapter.Name);
        }

        // The -1 placeholders are never read when disabling throws. The finally still switches the
        // adapter on, then the exception propagates.
        var off = (Exit: -1, Output: string.Empty);
        var on = off;
        try
        {
            off = await RunAsync("netsh.exe", Admin(current, "disabled"), cancellationToken);
        }
        finally
        {
            // Not cancellable: an adapter left off would cut the PC off for good.
            on = await RunAsync("netsh.exe", Admin(current, "enabled"), CancellationToken.None);
        }

        // Checked first: an adapter left off is the worse outcome, so its failure is the one
        // reported.
        if (on.Exit != 0)
        {
            return Failed($"{current.Name} couldn't be switched back on", on);
        }

        if (off.Exit != 0)
        {
            return Failed($"{current.Name} couldn't be turned off and on", off);
        }

        // Waiting honours the caller's token. Cancelling here throws after the adapter is already
        // back on.
        return await BackUpAsync(current.Id, cancellationToken)
            ? new FixOutcome(true, $"{current.Name} was turned off and on, and is connected again.")
            : new FixOutcome(false, $"{current.Name} was turned off and on, but hasn't reconnected yet.");
    }

    public async Task<FixOutcome> EnableAdapterAsync(NetworkAdapter adapter, CancellationToken cancellationToken)
    {
        if (await FindAsync(adapter.Id, cancellationToken) is not { } current)
        {
            return Gone(adapter.Name);
        }

        var on = await RunAsync("netsh.exe", Admin(current, "enabled"), cancellationToken);
        if (on.Exit != 0)
        {
            return Failed($"{current.Name} couldn't be switched on", on);
        }

        // Success once the switch-on worked, even if the adapter has not reconnected within the
        // wait.
        return new FixOutcome(true, await BackUpAsync(current.Id, cancellationToken)
            ? $"{current.Name} is on and connected."
            : $"{current.Name} is on, but not connected yet.");
    }

    public async Task<FixOutcome> SetDnsAutomaticAsync(NetworkAdapter adapter, CancellationToken cancellationToken) =>
        await FindAsync(adapter.Id, cancellationToken) is { } current
            ? await AutomaticAsync(current, cancellationToken)
            : Gone(adapter.Name);

    public async Task<FixOutcome> SetDnsServersAsync(string adapterId, IReadOnlyList<string> servers, CancellationToken cancellationToken)
    {
        if (await FindAsync(adapterId, cancellationToken) is not { } current)
        {
            return new FixOutcome(false, "That network adapter isn't there any more (removed or reinstalled), so its DNS servers can't be put back.");
        }

        // An empty list means going back to DHCP-provided servers.
        if (servers.Count == 0)
        {
            return await AutomaticAsync(current, cancellationToken);
        }

        for (var i = 0; i < servers.Count; i++)
        {
            // The first server replaces the list as primary, and the rest are added at index 2, 3
            // and so on: [a, b] sets a, then adds b at index 2. A failure part way leaves the
            // servers already set.
            var run = await RunAsync("netsh.exe", i == 0
                ? $"interface ipv4 set dnsservers name=\"{current.Name}\" static {servers[0]} primary validate=no"
                : $"interface ipv4 add dnsservers name=\"{current.Name}\" {servers[i]} index={i + 1} validate=no", cancellationToken);
            if (run.Exit != 0)
            {
                return Failed($"The DNS servers of {current.Name} couldn't be set", run);
            }
        }

        // The flush result is ignored; the servers are set either way.
        await FlushDnsAsync(cancellationToken);
        return new FixOutcome(true, $"{current.Name} uses {string.Join(", ", servers)} for DNS again.");
    }

    public async Task<FixOutcome> ResetStackAsync(CancellationToken cancellationToken)
    {
        var winsock = await RunAsync("netsh.exe", "winsock reset", cancellationToken);
        // The IP reset runs even when the winsock reset failed. The first failure is the one
        // reported.
        var ip = await RunAsync("netsh.exe", "int ip reset", cancellationToken);
        return winsock.Exit == 0 && ip.Exit == 0
            ? new FixOutcome(true, "The network settings were reset. Restart your PC to finish.")
            : Failed("The network settings couldn't be reset", winsock.Exit != 0 ? winsock : ip);
    }

    private async Task<FixOutcome> AutomaticAsync(NetworkAdapter current, CancellationToken cancellationToken)
    {
        var run = await RunAsync("netsh.exe", $"interface ipv4 set dnsservers name=\"{current.Name}\" source=dhcp", cancellationToken);
        if (run.Exit != 0)
        {
            return Failed($"DNS on {current.Name} couldn't be switched to automatic", run);
        }

        await FlushDnsAsync(cancellationToken);
        return new FixOutcome(true, $"{current.Name} uses the DNS servers your router hands out.");
    }

    private static string Admin(NetworkAdapter adapter, string state) => $"interface set interface name=\"{adapter.Name}\" admin={state}";

    private Task<NetworkAdapter?> FindAsync(string id, CancellationToken cancellationToken) =>
        Task.Run(() => probe.Adapters().FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)), cancellationToken);

    /// <summary>Looks once a second, for up to half a minute, whether the adapter is up again.</summary>
    private async Task<bool> BackUpAsync(string id, CancellationToken cancellationToken)
    {
        // Looks at once, then after each 1-second pause. The last look comes after 30 seconds of
        // pauses, plus the time each probe takes.
        for (var waited = TimeSpan.Zero; ; waited += LookAgainEvery)
        {
            if ((await FindAsync(id, cancellationToken))?.IsUp == true)
            {
                return true;
            }

            // Tested after the look, so the look at 30 seconds still counts.
            if (waited >= ComeBackWithin)
            {
                return false;
            }

            await Task.Delay(LookAgainEvery, cancellationToken);
        }
    }

    private async Task<(int Exit, string Output)> RunAsync(string tool, string arguments, CancellationToken cancellationToken)
    {
        var output = new System.Text.StringBuilder();
        var exit = await runner.RunAsync(new ToolCommand(tool, arguments, OutputCapture.PipeOem), chunk => output.Append(chunk), cancellationToken);
        return (exit, output.ToString());
    }

    private static FixOutcome Gone(string name) => new(false, $"{name} isn't there any more.");

    /// <summary>What went wrong, with Windows' own last words on it when it said any.</summary>
    private static FixOutcome Failed(string what, (int Exit, string Output) run)
    {
        // Windows' last non-empty line is used, with \r trimmed: "a\r\nb\r\n" gives "b".
        var said = run.Output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return new FixOutcome(false, said is null ? $"{what} (error {run.Exit})." : $"{what}: {said}");
    }
}
