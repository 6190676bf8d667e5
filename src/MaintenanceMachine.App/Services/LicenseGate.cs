using RaldaVio;
using Microsoft.Extensions.Logging;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// How a resolver that launches an on-screen script proves a license before running it. A resolver
/// takes this as optional and treats null as already gated (its callers check), which keeps the
/// resolvers constructible in tests without a licensing service.
/// </summary>
public interface ILicenseGate
{
    /// <summary>
    /// True if the script may run. When this machine is unlicensed it shows the license screen and
    /// answers with what just happened, rather than asking the user to go away, get a key, and come back.
    /// </summary>
    /// <param name="fix">For the log, naming what was being unlocked.</param>
    Task<bool> EnsureUnlockedAsync(string fix);
}

/// <summary>
/// The app's one gate: the license screen, so both unlock paths are one surface.
/// </summary>
public sealed class LicenseGate(
    ILicenseService license,
    Func<Task> showLicenseScreen,
    ILogger<LicenseGate> logger) : ILicenseGate
{
    public async Task<bool> EnsureUnlockedAsync(string fix)
    {
        // An unlocked machine returns at once, so the license screen is never shown and nothing is
        // logged.
        if (license.IsUnlocked) return true;

        logger.LogInformation("{Fix} needs a license ({State}); showing the license screen", fix, license.Status.State);
        await showLicenseScreen();
        // Read the license again only after the screen has closed, because the user may have
        // entered a key there. Closing it without unlocking returns false, and the script is not
        // run.
        var unlocked = license.IsUnlocked;
        logger.LogInformation("{Fix}: {Outcome}", fix, unlocked ? "unlocked, running it" : "still locked, not run");
        return unlocked;
    }
}

public static class LicenseGateExtensions
{
    /// <summary>
    /// A null gate is already proven — just constructing a resolver, or launching one from a path
    /// that carries its own check, doesn't prompt. Callers that launch still gate at their own site.
    /// </summary>
    public static Task<bool> AllowsAsync(this ILicenseGate? gate, string fix)
        => gate is null ? Task.FromResult(true) : gate.EnsureUnlockedAsync(fix);
}
