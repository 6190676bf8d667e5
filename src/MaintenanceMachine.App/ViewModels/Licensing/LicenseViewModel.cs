using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaintenanceMachine.App.Services;
using MaintenanceMachine.Core.Feedback;
using Microsoft.Extensions.Logging;
using RaldaVio;

namespace MaintenanceMachine.App.ViewModels.Licensing;

/// <summary>
/// The licence page: where this computer stands, a key to enter, the e-mailed trial, and signing
/// this computer out. Each answer from the licence server is shown as its line from <see cref="LicenseTexts"/>.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private readonly IConfirmService _confirm;
    private readonly ILogger<LicenseViewModel> _logger;
    private readonly SynchronizationContext? _ui;

    public LicenseViewModel(ILicenseService license, IConfirmService confirm, ILogger<LicenseViewModel> logger)
    {
        _license = license;
        _confirm = confirm;
        _logger = logger;
        // Captured on the constructing thread so that Changed, which fires from a worker thread,
        // can be posted back to it.
        _ui = SynchronizationContext.Current;
        // Background re-checks report from a worker thread.
        license.Changed += (_, _) =>
        {
            // With no context captured, Refresh runs on whichever thread raised Changed.
            if (_ui is null) Refresh();
            else _ui.Post(_ => Refresh(), null);
        };
        // Fills the page at once, before any Changed event arrives.
        Refresh();
    }

    /// <summary>The state in a few words.</summary>
    [ObservableProperty] public partial string Summary { get; private set; } = string.Empty;

    /// <summary>What the state means and what to do about it, as the SDK words it.</summary>
    [ObservableProperty] public partial string Message { get; private set; } = string.Empty;

    [ObservableProperty] public partial bool IsUnlocked { get; private set; }

    /// <summary>The free-updates date of a licence in use; null otherwise.</summary>
    [ObservableProperty] public partial string? UpdatesText { get; private set; }

    /// <summary>The last key used here, masked, while it no longer unlocks this computer.</summary>
    [ObservableProperty] public partial string? LastKey { get; private set; }

    /// <summary>The trial is offered until this computer has had its one trial.</summary>
    [ObservableProperty] public partial bool CanStartTrial { get; private set; }

    /// <summary>A trial key was asked for and has not been entered yet: the key can be sent again.</summary>
    [ObservableProperty] public partial bool TrialKeyPending { get; private set; }

    /// <summary>Where the pending trial key went, masked.</summary>
    [ObservableProperty] public partial string? TrialEmail { get; private set; }

    [ObservableProperty] public partial string Key { get; set; } = string.Empty;

    [ObservableProperty] public partial string Email { get; set; } = string.Empty;

    /// <summary>True while the licence server is being asked.</summary>
    [ObservableProperty] public partial bool IsBusy { get; private set; }

    /// <summary>The answer to the last thing the user did.</summary>
    [ObservableProperty] public partial string? ResultText { get; private set; }

    /// <summary>The computers a full key is in use on, shown with the seats-full answer.</summary>
    public ObservableCollection<string> Machines { get; } = new();

    /// <summary>Re-reads the stored licence. No network: this runs each time the page is shown.</summary>
    public void Refresh()
    {
        var s = _license.Status;
        Summary = LicenseSummary.Short(s);
        Message = s.Message;
        IsUnlocked = s.IsUnlocked;
        UpdatesText = s.State is LicenseState.Licensed or LicenseState.Grace && s.UpdatesUntil is { } until
            ? LicenseTexts.UpdatesUntil(until)
            : null;
        // The masked key is shown only while this computer is locked. Once it is unlocked, LastKey
        // is null.
        LastKey = !s.IsUnlocked && _license.KeyMasked is { } masked ? LicenseTexts.LastKey(masked) : null;
        TrialKeyPending = _license.TrialKeyPending;
        TrialEmail = _license.TrialEmail;
        // A trial is offered only while locked and only when this computer has not used its trial.
        CanStartTrial = !s.IsUnlocked && !_license.TrialUsed;
    }

    [RelayCommand]
    private Task ActivateAsync()
    {
        // The shape check and the server both get the normalized key, not the text as typed.
        var key = LicenseKey.Normalize(Key);
        // The key must be BE followed by four dash-led groups of five capital letters or digits,
        // e.g. BE-A1B2C-D3E4F-G5H6J-K7L8M. Any other shape, empty included, never reaches the
        // server.
        if (!WholeKey().IsMatch(key))
        {
            ResultText = LicenseTexts.KeyTooShort;
            return Task.CompletedTask;
        }

        // A success that leaves the computer locked, and updates_expired, both show the SDK's own
        // message. Unlisted codes try the network and rate-limit lines before the generic line
        // with the code. The seats count prefers the answer's own value over the stored one.
        return AskAsync("activate", () => _license.ActivateAsync(key), r => r.Error switch
        {
            // An accepted key whose token does not unlock this computer is said as the SDK says it.
            null => !r.Status.IsUnlocked ? r.Status.Message
                : r.Status.State == LicenseState.Trial ? LicenseTexts.TrialStarted(r.Status)
                : LicenseTexts.Activated,
            "invalid_key" or "wrong_product" => LicenseTexts.InvalidKey,
            "refunded" => LicenseTexts.Refunded,
            "revoked" => LicenseTexts.Revoked,
            "expired" => LicenseTexts.Expired,
            "trial_expired" => LicenseTexts.TrialKeyExpired,
            "seats_exhausted" => LicenseTexts.SeatsFull(r.Seats ?? _license.Seats),
            "updates_expired" => r.Status.Message,
            { } error => Common(error) ?? LicenseTexts.CouldNotActivate(error),
        });
    }

    [RelayCommand]
    private Task StartTrialAsync()
    {
        var email = Email.Trim();
        // An empty address gets EmailNeeded and a malformed one gets EmailInvalid. Neither is
        // sent.
        if (email.Length == 0 || !FeedbackRules.IsEmail(email))
        {
            ResultText = email.Length == 0 ? LicenseTexts.EmailNeeded : LicenseTexts.EmailInvalid;
            return Task.CompletedTask;
        }

        // The server can accept a request yet not mail the key. That case gets its own line rather
        // than the requested message.
        return AskAsync("start the trial", () => _license.StartTrialAsync(email), r => r.Error switch
        {
            null => r.Mailed ? _license.TrialRequestedMessage(r) : LicenseTexts.TrialNotMailed,
            { } error => Trial(r) ?? LicenseTexts.CouldNotStartTrial(error),
        });
    }

    [RelayCommand]
    private Task ResendTrialAsync() =>
        AskAsync("resend the trial key", _license.ResendTrialAsync, r => r.Error switch
        {
            null => LicenseTexts.ResentTo(r.EmailMasked ?? string.Empty),
            { } error => Trial(r) ?? LicenseTexts.CouldNotResend(error),
        });

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // Declining the confirmation returns without asking the server, so nothing changes.
        if (!await _confirm.ConfirmAsync(LicenseTexts.SignOutTitle, LicenseTexts.SignOutText,
                LicenseTexts.SignOutYes, LicenseTexts.SignOutNo))
        {
            return;
        }

        // Signing out only fails when the server can't be reached; the seat then stays taken.
        await AskAsync("sign out", _license.DeactivateAsync,
            r => r.Ok ? LicenseTexts.SignedOut : LicenseTexts.SignOutOffline);
    }

    /// <summary>Asks the licence server, then shows the answer's line and the state it left.</summary>
    private async Task AskAsync(string what, Func<Task<LicenseResult>> ask, Func<LicenseResult, string> line)
    {
        // Clears the previous answer and machine list before asking, so they don't sit beside a
        // new request.
        IsBusy = true;
        ResultText = null;
        Machines.Clear();
        try
        {
            var result = await ask();
            // Only refusals are logged, at Information level, with the action and the error code.
            if (!result.Ok)
            {
                _logger.LogInformation("Could not {What}: {Error}", what, result.Error);
            }

            ResultText = line(result);
            // A null machine list counts as empty.
            foreach (var machine in result.Machines ?? [])
            {
                Machines.Add(LicenseTexts.Machine(machine));
            }
        }
        finally
        {
            // Runs even when ask throws. The exception still reaches the command afterwards, but
            // busy is cleared and the state is re-read first.
            IsBusy = false;
            Refresh();
        }
    }

    /// <summary>The refusals of a trial request, first or sent again.</summary>
    private static string? Trial(LicenseResult r) => r.Error switch
    {
        "trial_used" => LicenseTexts.TrialUsed(r.EmailMasked),
        "trial_expired" => LicenseTexts.TrialEnded,
        "email_required" => LicenseTexts.EmailNeeded,
        var error => Common(error),
    };

    /// <summary>The answers any request can get.</summary>
    private static string? Common(string? error) => error switch
    {
        "network" => LicenseTexts.Network,
        "rate_limited" => LicenseTexts.RateLimited,
        _ => null,
    };

    /// <summary>
    /// Anchored at both ends, so extra text before or after the key fails the match.
    /// </summary>
    [GeneratedRegex("^BE(-[A-Z0-9]{5}){4}$")]
    private static partial Regex WholeKey();
}
