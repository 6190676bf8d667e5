using RaldaVio;

namespace MaintenanceMachine.App.Services;

/// <summary>
/// Abstraction over the SDK, so the ViewModel stays unit-testable without hitting the network.
/// Register as a singleton.
/// </summary>
public interface ILicenseService
{
    LicenseStatus Status { get; }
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
    /// Sends the last trial's key again, to the address the first request used. Callers name no address (#72).
    /// </summary>
    Task<LicenseResult> ResendTrialAsync();

    Task<LicenseResult> DeactivateAsync();
    event EventHandler? Changed;

    /// <summary>
    /// Builds the renew URL for the currently stored key from a payment link (#67).
    /// </summary>
    string RenewUrl(string paymentLink);

    /// <summary>
    /// What the screen says after a trial request.
    /// </summary>
    string TrialRequestedMessage(LicenseResult result);
}
