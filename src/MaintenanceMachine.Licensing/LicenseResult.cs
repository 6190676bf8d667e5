/*
 * Outcome of a license call: Mailed needs both success and a masked email, and IsNetworkError
 * matches the error string "network".
 */
namespace RaldaVio;

public sealed record LicenseResult(
    bool Ok,
    string? Error,
    LicenseStatus Status,
    IReadOnlyList<MachineInfo>? Machines = null,
    int? Seats = null,
    string? EmailMasked = null,
    int? TrialDays = null)
{
    public bool Mailed => Ok && EmailMasked is not null;
    public bool IsNetworkError => Error == "network";
}
