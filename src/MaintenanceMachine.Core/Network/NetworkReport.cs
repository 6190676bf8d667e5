namespace MaintenanceMachine.Core.Network;

/// <summary>One piece of advice the tool thinks is worth acting on.</summary>
public sealed record UserAdvice(string Text);

/// <summary>
/// Everything the page needs.
///
/// It holds conclusions, not what the probe read, and is safe to hand to other
/// code. The viewmodel asks this whole question once, so the page and any test
/// see the same answer.
/// </summary>
public sealed record NetworkReport(
    NetworkVerdict Verdict,
    string Headline,
    string Explanation,
    IReadOnlyList<CheckResult> Checks,
    NetworkAdapter? Adapter,
    WiFiInfo? WiFi,
    NetworkAdapter? Vpn,
    IReadOnlyList<UserAdvice> Advice,
    bool IsRemoteSession)
{
    /// <summary>Convenience, not a separate Verdict value.</summary>
    public bool IsHealthy => Verdict == NetworkVerdict.Healthy;
}
