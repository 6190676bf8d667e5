/*
 * Holds the user-facing wording for the license screens. Fixed messages are constants, and
 * messages that need data are methods that splice in masked keys, masked emails, seat counts,
 * machine details, error text or dates. Every date comes out in the "d MMMM yyyy" pattern under
 * the current culture, so month names follow the user's locale. Date and time values are converted
 * to local time first, and DateOnly values are used as they are. LicenseSummary calls Date for its
 * free-updates suffix, so a change to that format also shows up there.
 */
using System;
using System.Globalization;
using RaldaVio;

namespace MaintenanceMachine.App.ViewModels.Licensing;

/// <summary>
/// All the user-facing wording for the Licensing page, in one place. Dates follow
/// the local culture ("19 May 2026").
/// </summary>
public static class LicenseTexts
{
    // ---- Privacy ----
    public const string Privacy = "Maintenance Machine checks its license with Selvitia Enterprises: " +
                                  "it sends the product, version, Windows version and an anonymous machine id " +
                                  "— no usernames, no hardware serials, nothing else.";

    // ---- License trust ----
    public const string Network = "Could not reach the license server. Check your " +
                                  "connection and try again.";
    /// <summary>
    /// These are const, so other assemblies that use them keep the text they were built with until
    /// they are rebuilt.
    /// </summary>
    public const string RateLimited = "Too many tries from this network. Wait a minute and " +
                                  "try again.";

    // ---- Key entry and seats ----
    public const string KeyTooShort = "Paste the whole key. It looks like " +
                                  "BE-XXXXX-XXXXX-XXXXX-XXXXX.";

    public const string KeyHint = "Your key is in the email you got when you bought " +
                                  "Maintenance Machine, and at licenses.example.";

    public const string Activated = "Activated. Fixes are unlocked on this computer.";

    /// <summary>
    /// The key shape shown here is the same one that LicenseKey.Normalize produces for a recognised
    /// key.
    /// </summary>
    public const string InvalidKey = "That key isn't valid for Maintenance Machine. Check " +
                                  "it for typos; it looks like BE-XXXXX-XXXXX-XXXXX-XXXXX.";

    public const string Refunded = "That key was refunded and no longer works.";
    public const string Revoked = "That key has been disabled. If that is a surprise, " +
                                  "contact support.";
    public const string Expired = "That key has expired.";
    public const string TrialKeyExpired = "That trial key has run out. Buy a license to " +
                                  "keep using the fixes. Checks stay free.";

    // ---- Free trial ----
    public const string TrialCaption = "Free trial: where should we send your trial key?";
    public const string EmailNeeded = "Enter the email address the trial key should go to.";
    public const string EmailInvalid = "That doesn't look like an email address.";

    public const string TrialNotMailed = "Your trial key was made, but the email couldn't " +
                                  "be sent. Contact support and we'll send it by hand.";

    public const string TrialEnded = "This computer's free trial has already ended. Buy a " +
                                  "license to keep using the fixes.";

    /// <summary>
    /// This is a property and not a const, so the text is built again on each read.
    /// </summary>
    public static string TrialHint =>
        "14 days, everything works, no card needed. One " +
        "trial per computer; the days start when you enter the key.";

    /// <summary>
    /// The masked key is inserted as given, with no check that it is present or non-empty.
    /// </summary>
    public static string LastKey(string masked) =>
        "Last key used on this computer: " + masked + ". Enter it again to sign back in, or " +
        "enter another.";

    /// <summary>
    /// When Expires has no value, the day count and end date are left out. Otherwise, a DaysLeft of
    /// 14 gives "14 days" and the expiry is converted to local time before formatting, which can
    /// move the shown day near midnight.
    /// </summary>
    public static string TrialStarted(LicenseStatus s) =>
        s.Expires is not { } e
            ? "Your free trial has started: fixes are unlocked."
            : $"Your free trial has started: fixes are unlocked for {Days(s.DaysLeft)} (until {e.ToLocalTime():d MMMM yyyy}).";

    /// <summary>
    /// The singular is chosen only for exactly one seat, so 1 gives "1 computer" and 3 gives "3
    /// computers". When the seat count is null, the message does not name a number.
    /// </summary>
    public static string SeatsFull(int? seats) =>
        seats is { } n
            ? $"This key is already used on {n} computer{(n == 1 ? string.Empty : "s")}, which is all it covers. Sign one of them out with Manage my computers, or buy another license:"
            : "This key is already used on all the computers it covers. Sign one of them out with Manage my computers, or buy another license:";

    /// <summary>
    /// A null Label falls back to "Unnamed computer". LastSeen is converted to local time and then
    /// formatted with the same pattern as Date.
    /// </summary>
    public static string Machine(MachineInfo m) =>
        (m.Label ?? "Unnamed computer") + ", last seen " + m.LastSeen.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// A null or empty masked email drops the parenthetical entirely, so no empty "(key sent to )"
    /// appears.
    /// </summary>
    public static string TrialUsed(string? emailMasked) =>
        emailMasked is { Length: > 0 }
            ? "This computer has already had its free trial (key sent to " + emailMasked + "). Enter that key, or buy a license."
            : "This computer has already had its free trial. Enter that key, or buy a license.";

    public static string ResentTo(string emailMasked) =>
        "Sent again to " + emailMasked + ". Give it a minute and check spam, then paste the key above.";

    /// <summary>
    /// The error text is placed inside the parentheses verbatim. Callers decide how readable it is.
    /// </summary>
    public static string CouldNotActivate(string error) =>
        "Could not activate (" + error + "). Try again, or contact support.";

    public static string CouldNotStartTrial(string error) =>
        "Could not start the trial (" + error + "). Try again, or contact support.";

    public static string CouldNotResend(string error) =>
        "Could not resend the key (" + error + "). Contact support and we'll send it by hand.";

    // ---- Sign out of this computer ----
    public const string SignOutTitle = "Sign this computer out of the license?";
    public const string SignOutText = "Its seat is freed for another computer. Fixes stay " +
                                  "locked here until you enter the key again.";
    public const string SignOutYes = "Sign out";
    public const string SignOutNo = "Keep it";
    public const string SignedOut = "Signed out. Enter the key again whenever you want to " +
                                  "use the fixes on this computer.";

    public const string SignOutOffline = "Could not reach the license server, so this " +
                                  "computer is still signed in. Try again when you're online.";

    public static string UpdatesUntil(DateOnly until) => "Free updates until " + Date(until) + ".";

    /// <summary>
    /// A DateOnly carries no time zone, so no local-time conversion is needed here, unlike in
    /// TrialStarted and Machine.
    /// </summary>
    public static string Date(DateOnly d) => d.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// The singular is used only for 1, so 0 gives "0 days". This is the same rule as the helper in
    /// LicenseSummary.
    /// </summary>
    static string Days(int n) => n == 1 ? "1 day" : n + " days";
}
