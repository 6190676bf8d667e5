using System;
using System.Collections.Generic;
using System.Linq;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.Core.Network;

/// <summary>
/// The last connection check — the network sibling of <c>LastRepairRun</c>.
/// </summary>
/// <param name="By">Who asked — null for a visit.</param>
public sealed record LastNetworkCheck(
    DateTimeOffset CheckedAt,
    NetworkVerdict Verdict,
    string Headline,
    string? By = null)
{
    /// <summary>
    /// A null By leaves out the "by …" part, so a visit reads as the headline, "· checked" and the
    /// age.
    /// </summary>
    public string Describe(DateTimeOffset now)
        => $"{Headline} · checked {(By is null ? "" : $"by {By} ")}{LastRepairRun.Ago(now - CheckedAt, CheckedAt)}";
}

/// <summary>
/// A connection fix waiting on a restart. It expires after the same time as a <see cref="PendingRepair"/>.
/// </summary>
/// <param name="ResetAt">When the network reset ran — that is what makes the restart needed.</param>
public sealed record PendingNetworkCheck(DateTimeOffset ResetAt)
{
    /// <summary>
    /// The check is strictly greater, so a check exactly ExpiresAfter old is not yet expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now - ResetAt > PendingRepair.ExpiresAfter;

    /// <summary>True once boot time is later than the reset — the machine has restarted.</summary>
    public bool RestartedSince(DateTimeOffset lastBoot) => lastBoot > ResetAt;
}

/// <summary>The result of running one fix.</summary>
public sealed record FixOutcome(bool Succeeded, string Summary);

/// <summary>
/// The DNS servers an adapter had before a change, so the change can be undone.
/// </summary>
public sealed record DnsUndo(
    string AdapterId,
    string AdapterName,
    IReadOnlyList<string> Servers,
    DateTimeOffset ChangedAt);

/// <summary>Which fixes to offer for a verdict.</summary>
public static class NetworkFixPlanner
{
    /// <summary>
    /// Fixes that drop the network connection — left out of the plan during a remote session.
    /// </summary>
    public static readonly IReadOnlySet<NetworkFix> DisconnectsRemoteSession = new HashSet<NetworkFix>
    {
        NetworkFix.RenewIp,
        NetworkFix.RestartAdapter,
        NetworkFix.ResetStack,
    };

    /// <summary>
    /// Returns a new list on every call. It may be empty.
    /// </summary>
    public static IReadOnlyList<NetworkFix> Plan(NetworkReport report)
    {
        // A manual-DNS adapter gets DnsToAutomatic in place of RenewIp, and a null adapter counts
        // as not manual. Verdicts not listed here get an empty plan.
        var plan = report.Verdict switch
        {
            NetworkVerdict.AdapterDisabled  => new[] { NetworkFix.EnableAdapter },
            NetworkVerdict.NoAddress        => new[] { NetworkFix.RenewIp, NetworkFix.RestartAdapter, NetworkFix.ResetStack },
            NetworkVerdict.RouterUnreachable=> new[] { NetworkFix.RenewIp, NetworkFix.RestartAdapter, NetworkFix.ResetStack },
            NetworkVerdict.DnsFailing       => report.Adapter?.DnsIsManual == true
                                               ? new[] { NetworkFix.FlushDns, NetworkFix.DnsToAutomatic, NetworkFix.RestartAdapter, NetworkFix.ResetStack }
                                               : new[] { NetworkFix.FlushDns, NetworkFix.RenewIp, NetworkFix.RestartAdapter, NetworkFix.ResetStack },
            NetworkVerdict.NoInternet       => new[] { NetworkFix.FlushDns, NetworkFix.RenewIp, NetworkFix.RestartAdapter },
            _ => System.Array.Empty<NetworkFix>()
        };

        // During a remote session, fixes that drop the connection are removed, so NoAddress and
        // RouterUnreachable end up with an empty plan and NoInternet keeps only FlushDns.
        return report.IsRemoteSession
            ? plan.Where(f => !DisconnectsRemoteSession.Contains(f)).ToList()
            : plan.ToList();
    }

    /// <summary>
    /// Any fix without its own case, ResetStack included, gets the reset title. A new NetworkFix
    /// value added without a case would be shown as a reset.
    /// </summary>
    public static string Title(NetworkFix fix) => fix switch
    {
        NetworkFix.EnableAdapter  => "Turn the adapter on",
        NetworkFix.FlushDns       => "Clear the DNS cache",
        NetworkFix.RenewIp        => "Get a new address from the router",
        NetworkFix.RestartAdapter => "Restart the network adapter",
        NetworkFix.DnsToAutomatic => "Switch DNS back to automatic",
        _                         => "Reset the network settings",
    };
}

/// <summary>One fix run end to end.</summary>
public sealed record FixAttempt(NetworkFix Fix, FixOutcome Outcome, NetworkReport After);

/// <summary>
/// The fixes tried in order, the final state, the fix that worked if any, and whether to offer a reset.
/// </summary>
public sealed record FixRun(
    IReadOnlyList<FixAttempt> Attempts,
    NetworkReport Final,
    NetworkFix? FixedBy,
    bool OfferReset);
