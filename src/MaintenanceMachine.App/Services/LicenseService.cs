using System.Reflection;
using RaldaVio;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Abstraction over the SDK, so the ViewModel stays unit-testable without hitting the network.
/// Register as a singleton.
/// </summary>
public interface ILicenseService
{
    LicenseStatus Status { get; }
    /// <summary>
    /// Reads Status each time, so it follows the latest answer or re-check.
    /// </summary>
    bool IsUnlocked => Status.IsUnlocked;

    /// <summary>This machine has already taken its one trial, whatever happened to it since.</summary>
    bool TrialUsed { get; }

    /// <summary>
    /// The user asked for a trial and is waiting on the key being made and mailed to them. This is
    /// for the screen: it is why the UI keeps saying "e-mail sent".
    /// </summary>
    bool TrialKeyPending { get; }

    /// <summary>
    /// The address the pending key went to — shown on the <see cref="LicenseState.TrialPending"/>
    /// screen and logged. Null unless a request is in flight.
    /// </summary>
    string? TrialEmail { get; }

    /// <summary>The key as last activated, masked to its first and last four characters.</summary>
    string? KeyMasked { get; }

    /// <summary>
    /// The seat count tied to the stored key, known only after activation.
    /// </summary>
    int? Seats { get; }

    Task<LicenseResult> ActivateAsync(string key);

    /// <summary>
    /// The e-mailed trial, this machine's one trial.
    /// </summary>
    Task<LicenseResult> StartTrialAsync(string email);

    /// <summary>
    /// Sends the last trial's key again, to the address the first request used. Callers name no address.
    /// </summary>
    Task<LicenseResult> ResendTrialAsync();

    Task<LicenseResult> DeactivateAsync();
    /// <summary>
    /// Raised on whatever thread the answer arrived on; screen code has to move to its own thread
    /// itself.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Builds the renew URL for the currently stored key from a payment link.
    /// </summary>
    string RenewUrl(string paymentLink);

    /// <summary>
    /// What the screen says after a trial request.
    /// </summary>
    string TrialRequestedMessage(LicenseResult result);
}

/// <summary>
/// This product's licence, over the RaldaVio SDK. One instance for the app's life: it keeps the
/// licence file open to re-checks in the background and says so through <see cref="Changed"/>.
/// </summary>
public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>The setting that points the program at another licence server, such as the stand-in in stubs/LicenseServer.</summary>
    public const string ServiceUrlVariable = "MAINTENANCE_MACHINE_LICENSE_URL";

    private const string Slug = "maintenance-machine";
    private const string Name = "Maintenance Machine";

    private readonly License _license;

    public LicenseService(LicenseConfig config)
    {
        _license = new License(config);
        // Subscribed before the background checks start, so the first re-check's answer is not
        // missed.
        _license.Changed += _ => Changed?.Invoke(this, EventArgs.Empty);
        _license.StartBackgroundChecks();
    }

    /// <summary>
    /// The product's configuration. The service URL comes from <see cref="ServiceUrlVariable"/>, else the
    /// production URL the SDK keeps. The name also names the data folder, so license.json sits beside the app's other files.
    /// </summary>
    public static LicenseConfig ProductConfig()
    {
        var assembly = typeof(LicenseService).Assembly;
        // With no BuildDate metadata, or one that won't parse as a date, BuildDate ends up null.
        var built = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        var url = Environment.GetEnvironmentVariable(ServiceUrlVariable);
        return new LicenseConfig
        {
            ProductSlug = Slug,
            ProductName = Name,
            AppVersion = assembly.GetName().Version?.ToString(3) ?? "unknown",
            // The day this build was made: a licence whose free updates ended before it does not unlock it.
            BuildDate = DateOnly.TryParse(built, System.Globalization.CultureInfo.InvariantCulture, out var day) ? day : null,
            // The trust anchor. The maker's public key is not among these sources, so this names a key id
            // whose "key" is no key at all: every token fails to verify and nothing unlocks. No key is made
            // here and no setting can supply one; the real key belongs in this line and only here.
            Kid = "no-key-in-these-sources",
            PublicKeySpkiBase64 = "AA==",
            ServiceUrl = string.IsNullOrWhiteSpace(url) ? ProductionUrl : url,
        };
    }

    // The production URL stays where the SDK keeps it.
    private static readonly string ProductionUrl = new LicenseConfig { ProductSlug = Slug, ProductName = Name, AppVersion = "" }.ServiceUrl;

    /// <summary>
    /// These members read through on every call and cache nothing, so each one reflects the SDK's
    /// current state.
    /// </summary>
    public LicenseStatus Status => _license.Status;
    public bool TrialUsed => _license.TrialUsed;
    public bool TrialKeyPending => _license.TrialKeyPending;
    public string? TrialEmail => _license.TrialEmail;
    public string? KeyMasked => _license.KeyMasked;
    public int? Seats => _license.Status.Seats;

    /// <summary>Raised after every answer and background re-check, on whatever thread it came from.</summary>
    public event EventHandler? Changed;

    public Task<LicenseResult> ActivateAsync(string key) => _license.ActivateAsync(key);
    public Task<LicenseResult> StartTrialAsync(string email) => _license.StartTrialAsync(email);
    public Task<LicenseResult> ResendTrialAsync() => _license.ResendTrialAsync();
    public Task<LicenseResult> DeactivateAsync() => _license.DeactivateAsync();
    public string RenewUrl(string paymentLink) => _license.RenewUrl(paymentLink);
    public string TrialRequestedMessage(LicenseResult result) => _license.TrialRequestedMessage(result);

    /// <summary>
    /// The container disposes this singleton when it is itself disposed.
    /// </summary>
    public void Dispose() => _license.Dispose();
}
