using Microsoft.Win32;

namespace RaldaVio;

/// <summary>Everything the library needs to know about the product it is protecting. Keep the trust anchors
/// (<see cref="AcceptedKeys"/>/<see cref="Kid"/>+<see cref="PublicKeySpkiBase64"/>) hardcoded in the client: never
/// fetch them from the server.</summary>
public sealed class LicenseConfig
{
    /// <summary>The URL slug this product has on the license server. Required.</summary>
    public required string ProductSlug { get; init; }

    /// <summary>Display name; used for UI copy and the default data/registry paths. Required.</summary>
    public required string ProductName { get; init; }

    /// <summary>The signing keys this build accepts, by kid. More than one at a time is how keys are rotated.</summary>
    public IReadOnlyList<SigningKey> AcceptedKeys { get; init; } = [];

    // Single-key shorthand, combined with AcceptedKeys. New code should prefer AcceptedKeys.

    /// <summary>The single accepted key's kid (use together with <see cref="PublicKeySpkiBase64"/>).</summary>
    public string? Kid { get; init; }

    /// <summary>The single accepted key's SPKI public key, base64 DER.</summary>
    public string? PublicKeySpkiBase64 { get; init; }

    /// <summary>Base URL of the license server. Defaults to the production service.</summary>
    public string ServiceUrl { get; init; } = "https://licenses.selvitiaenterprises.com";

    /// <summary>The app's own version. Required.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Where the license record lives.
    /// Default: <c>%LOCALAPPDATA%\<see cref="ProductName"/></c>.</summary>
    public string? DataDir { get; init; }

    /// <summary>The user registry key the license backup is kept under. Default: <c>Software\&lt;ProductName&gt;</c>.</summary>
    public string? RegistryPath { get; init; }

    /// <summary>Which hive the registry backup lives in. Per-user and no elevation: the default.</summary>
    public RegistryHive RegistryHive { get; init; } = RegistryHive.CurrentUser;

    /// <summary>The phrase that ends the trial message's "Paste it below to ..." line.</summary>
    public string TrialStartPhrase { get; init; } = "get started";

    /// <summary>Online re-verification interval (default 24 hours).</summary>
    public TimeSpan CheckInterval { get; init; } = TimeSpan.FromHours(24);

    /// <summary>Run one check on launch (default true).</summary>
    public bool CheckOnLaunch { get; init; } = true;

    /// <summary>HTTP timeout for licensing calls (default 15s).</summary>
    public TimeSpan HttpTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public string? Label { get; init; }

    public DateOnly? BuildDate { get; init; }

    /// <summary>The stable machine id to use instead of the default one. Leave null for everything else.</summary>
    public string? MachineIdOverride { get; init; }

    // Derived from the settable values, not a backing field and not a property that has to be set every time.
    internal string ResolvedDataDir => DataDir
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
    /// <summary>
    /// The path is relative to RegistryHive, so a ProductName of "Demo" gives Software\Demo, under
    /// the current user by default.
    /// </summary>
    internal string ResolvedRegistryPath => RegistryPath ?? $@"Software\{ProductName}";

    /// <summary>The accepted keys by kid, every entry validated; throws if none is configured.</summary>
    public IReadOnlyDictionary<string, string> KeysByKid
    {
        // Every read builds and validates a new dictionary, so a bad configuration throws at first
        // use rather than at construction.
        get
        {
            // Ordinal comparison means kids match exactly, so "k1" and "K1" are two different
            // keys.
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var k in AcceptedKeys)
            {
                // A blank entry throws rather than being skipped, so a half-filled key never
                // quietly shrinks the accepted set.
                if (string.IsNullOrEmpty(k.Kid) || string.IsNullOrEmpty(k.PublicKeySpkiBase64))
                    throw new InvalidOperationException("AcceptedKeys: every entry needs a kid and a public key.");
                // The same kid with the same key may appear twice and collapses to one entry. Only
                // a conflict throws, since the kid would then not name one key.
                if (keys.TryGetValue(k.Kid, out var existing) && existing != k.PublicKeySpkiBase64)
                    throw new InvalidOperationException($"AcceptedKeys: kid '{k.Kid}' is listed twice with different keys.");
                keys[k.Kid] = k.PublicKeySpkiBase64;
            }
            // Kid + PublicKeySpkiBase64 are a pair, one unambiguous key: both set or neither.
            if (Kid is not null || PublicKeySpkiBase64 is not null)
            {
                // This is reached when either value is non-null. An empty string counts as unset,
                // so an empty Kid beside a key still throws.
                if (string.IsNullOrEmpty(Kid) || string.IsNullOrEmpty(PublicKeySpkiBase64))
                    throw new InvalidOperationException("Kid and PublicKeySpkiBase64 go together: set both or neither.");
                // The shorthand may repeat an AcceptedKeys entry exactly; only a different key
                // under the same kid is refused.
                if (keys.TryGetValue(Kid, out var existing) && existing != PublicKeySpkiBase64)
                    throw new InvalidOperationException($"Kid '{Kid}' is also in AcceptedKeys with a different key.");
                keys[Kid] = PublicKeySpkiBase64;
            }
            // Empty after both sources means no signature could ever verify, so this throws
            // instead of returning an empty map.
            if (keys.Count == 0)
                throw new InvalidOperationException("No signing key configured: set AcceptedKeys or Kid + PublicKeySpkiBase64.");
            return keys;
        }
    }
}

/// <summary>User-facing strings the library hands back, so every product reads the same; wire these into your UI instead
/// of wording new variants.</summary>
public static class LicenseCopy
{
    // Button labels.
    public const string EnterKey          = "Enter license key";
    public const string StartTrial        = "Start free trial";
    public const string Buy               = "Buy a license";
    public const string SignOutComputer   = "Sign out this computer";
    public const string ManageMachines    = "Manage my computers";
    public const string RenewUpdates      = "Renew updates";

    /// <summary>The headline message for a state, its reason and the outdated flag.</summary>
    public static string For(LicenseState state, string reason, int daysLeft, string productName,
        DateTimeOffset? since = null, bool outdated = false, string? latestOkVersion = null)
    {
        // Reason only matters for Unlicensed, Licensed and Lapsed, and daysLeft only for Trial and
        // Grace. A daysLeft of 1, 0 or below reads as ending today, so the count never shows as 1
        // or as a negative.
        var msg = state switch
        {
            LicenseState.Unlicensed => reason is "stale_kid" or "bad_signature"
                ? $"This build of {productName} needs to be re-activated. Enter your license key to continue."
                : "Enter your license key, or start a free trial.",

            LicenseState.Trial    => daysLeft <= 1 ? "Your trial ends today." : $"Trial: {daysLeft} days left.",

            LicenseState.TrialExpired => $"Your trial of {productName} has ended. Buy a license to keep going — your work is safe.",
            LicenseState.Licensed => reason == "past_due" ? "Your last payment did not go through. Update your card to keep your license." : "Licensed.",
            LicenseState.Grace    => $"We could not reach the license server{Since(since)}. {productName} keeps working for {daysLeft} more days; connect to the internet when you can.",

            LicenseState.Lapsed => reason switch
            {
                "refunded"     => $"This license was refunded{Since(since)}.",
                "revoked"      => $"This license has been disabled{Since(since)}. If that is a surprise, contact support.",
                "expired"      => $"This license has expired{Since(since)}. Renew to keep going.",
                "cancelled"    => $"This subscription has ended{Since(since)}.",
                "deactivated"  => "This computer was signed out of the license. Enter your key to sign in again.",
                "updates_expired" =>
                    $"Your free updates for {productName} ended{On(since)}, and this version came out after that. " +
                    (latestOkVersion is null ? "Renew your updates to use it, or install an earlier version."
                                             : $"Install version {latestOkVersion} (still yours, free) or renew your updates to use the latest."),
                "grace"        => $"We could not reach the license server{Since(since)} and the grace period is over. Connect to the internet to continue.",
                _              => "This license is no longer valid.",
            },

            _ => "",
        };

        // The suffix goes on every state's message, so a licensed user sees "Licensed. A newer
        // version is required — please update."
        if (outdated) msg += " A newer version is required — please update.";
        return msg;
    }

    /// <summary>One line of progress/confirmation for a trial, given the mask we got back.</summary>
    public static string TrialRequested(int trialDays, string emailMasked, string startPhrase)
        => $"We emailed a {trialDays}-day trial key to {emailMasked}. Paste it below to {startPhrase}.";

    /// <summary>
    /// Since shows the local short date and On shows the UTC one. Both give "" for null, so the
    /// sentence simply ends without a date.
    /// </summary>
    private static string Since(DateTimeOffset? d) => d is { } x ? $" since {x.ToLocalTime():d}" : "";
    private static string On(DateTimeOffset? d)    => d is { } x ? $" on {x.UtcDateTime:d}" : "";
}
