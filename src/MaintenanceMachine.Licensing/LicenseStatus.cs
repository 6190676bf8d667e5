namespace RaldaVio;

/// <summary>
/// The resolved state the product gates on.
///
/// Reason carries the cause of a lapse or of being unlicensed (e.g. stale_kid, bad_signature, updates_expired,
///   past_due, refunded, revoked, expired, cancelled, deactivated, grace), or the reason the server returned.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    string Reason,
    IReadOnlyList<string> Features,
    int DaysLeft,
    bool Nag,
    string Message,
    DateTimeOffset? Expires,
    DateOnly? UpdatesUntil,
    string? LatestVersion,
    bool Outdated,
    string? ServerStatus,
    string? LatestOkVersion,
    IReadOnlyDictionary<string, DateTimeOffset> Addons) // add-on name -> the shared expiry
{
    /// <summary>True in Trial, Licensed, or Grace.</summary>
    public bool IsUnlocked
    {
        // Computed on each read rather than stored, so a copy made with `with` and a different
        // State reports the new state's answer.
        get
        {
            var state = State;
            // Only these three states unlock; every other state, including any added to
            // LicenseState later, locks. HasAddon checks this first, so an add-on still listed in
            // Addons stays locked once the status lapses.
            return state == LicenseState.Trial || state is LicenseState.Licensed or LicenseState.Grace;
        }
    }

    /// <summary>Whether the entitlement's features hold a flag (case-insensitive).</summary>
    public bool HasFeature(string flag) => Features.Contains(flag, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether an add-on is unlocked: the status is unlocked and the add-on is held.</summary>
    public bool HasAddon(string name) => IsUnlocked && Addons.ContainsKey(name);

    /// <summary>When an add-on's shared expiry falls, or null if it isn't held.</summary>
    public DateTimeOffset? AddonUntil(string name) => Addons.TryGetValue(name, out var until) ? until : null;

    /// <summary>Seats on the entitlement, or null when not set.</summary>
    public int? Seats { get; init; }
}
