using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using MaintenanceMachine.Core.Repair;
using MaintenanceMachine.Platform.SystemInfo;

namespace MaintenanceMachine.Platform.Repair;

/// <summary>
/// Makes a System Restore point through Windows' SystemRestore class, the one Windows' own
/// "Create a restore point" uses.
/// </summary>
/// <remarks>
/// Windows makes at most one restore point a day and answers "done" when it skips one, so the
/// newest point is compared before and after: no newer point means a recent one already exists.
/// </remarks>
public sealed class RestorePoint : IRestorePoint
{
    private const string Scope = @"\\.\root\default";
    private const uint ModifySettings = 12;
    private const uint BeginSystemChange = 100;
    private const int ServiceDisabled = 1058;

    /// <summary>
    /// Create never checks the token, so cancelling only stops a run that hasn't started yet; once
    /// the WMI call is under way it runs to the end.
    /// </summary>
    public Task<(RestorePointResult Result, string? Message)> CreateAsync(string description, CancellationToken cancellationToken) =>
        Task.Run(() => Create(description), cancellationToken);

    private static (RestorePointResult, string?) Create(string description)
    {
        // Only a definite "off" stops here; null (the setting can't be read) still tries, and the
        // call's own answer decides.
        if (SystemRestoreSetting.IsOn() == false)
        {
            return (RestorePointResult.Disabled, null);
        }

        try
        {
            // Read before the call, so a point that the call makes shows up afterwards as a higher
            // sequence number.
            var before = Newest();
            using var restore = new ManagementClass(Scope, "SystemRestore", null);
            using var input = restore.GetMethodParameters("CreateRestorePoint");
            input["Description"] = description;
            input["RestorePointType"] = ModifySettings;
            input["EventType"] = BeginSystemChange;
            using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
            // ReturnValue is a uint32; the unchecked cast keeps its bits, so an HRESULT such as
            // 0x80070422 becomes a negative int and matches the HRESULT test below.
            var code = unchecked((int)Convert.ToUInt32(output["ReturnValue"]));

            // The method answers with a Win32 code or the same code as an HRESULT (a uint32 above int's range).
            if (code == ServiceDisabled || code == unchecked((int)0x80070000 | ServiceDisabled))
            {
                return (RestorePointResult.Disabled, null);
            }

            if (code != 0)
            {
                // The low 16 bits hold the Win32 code inside an HRESULT, so both forms give the
                // same message; a plain Win32 code passes through unchanged.
                return (RestorePointResult.Failed, new Win32Exception(code & 0xFFFF).Message);
            }

            // With no point beforehand there is nothing to compare against, so any success counts
            // as Created.
            return before is not null && Newest() == before
                ? (RestorePointResult.RecentOneExists, null)
                : (RestorePointResult.Created, null);
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            // Only WMI, COM and access errors become Failed; any other exception reaches the
            // caller.
            return (RestorePointResult.Failed, ex.Message);
        }
    }

    /// <summary>The sequence number of the newest restore point, or null when there is none.</summary>
    private static uint? Newest() =>
        new WindowsQueries().Query(Scope, "SELECT SequenceNumber FROM SystemRestore").Select(p => (uint?)Convert.ToUInt32(p["SequenceNumber"])).Max();
}
