using RaldaVio;

namespace MaintenanceMachine.App.ViewModels.Licensing;

/// <summary>
/// The one-line summary of a license, for the Licensing page and the Advanced tab.
/// </summary>
public static class LicenseSummary
{
    /// <summary>
    /// One short line describing the license state.
    /// </summary>
    public static string Short(LicenseStatus s) => s.State switch
    {
        LicenseState.Licensed => "Licensed",
        LicenseState.Grace => "Licensed (license server not reached; " + Days(s.DaysLeft) + " left to connect)",
        LicenseState.Trial => s.DaysLeft <= 1 ? "Trial, ends today" : "Trial, " + Days(s.DaysLeft) + " left",
        LicenseState.TrialExpired => "Trial ended",
        LicenseState.Lapsed => "Not licensed (" + Reason(s.Reason) + ")",
        _ => "Not licensed",
    };

    /// <summary>
    /// The short line, followed by the free-updates date when the license is active and
    /// has one.
    /// </summary>
    public static string WithUpdates(LicenseStatus s)
    {
        // Only Licensed and Grace show the free-updates date. A trial or a lapsed licence never
        // shows it, even when UpdatesUntil is set.
        bool entitled = s.State is LicenseState.Licensed or LicenseState.Grace;

        return entitled && s.UpdatesUntil is { } until
            ? Short(s) + " · free updates until " + LicenseTexts.Date(until)
            : Short(s);
    }

    /// <summary>
    /// Maps the server's reason codes to words. Codes not listed here, including null, read "no
    /// longer valid".
    /// </summary>
    static string Reason(string reason) => reason switch
    {
        "refunded" => "refunded",
        "revoked" => "disabled",
        "expired" => "expired",
        "cancelled" => "ended",
        "deactivated" => "signed out",
        "updates_expired" => "this version is newer than the free updates",
        "grace" => "license server not reached for too long",
        _ => "no longer valid",
    };

    /// <summary>
    /// Days(1) gives "1 day" and Days(3) gives "3 days". Zero and negative values are not
    /// special-cased, so 0 reads "0 days".
    /// </summary>
    static string Days(int n) => n == 1 ? "1 day" : n + " days";
}
