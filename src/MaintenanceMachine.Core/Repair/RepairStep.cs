using System.Text.Json.Serialization;

namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// One step of a repair plan: which tool, in which mode, and for CHKDSK which drive. A value,
/// so a row on the screen can be matched to the step the runner reports, and a paused plan can
/// be saved and read back.
/// </summary>
/// <param name="Volume">The drive CHKDSK checks, e.g. "C:". Null for the other steps.</param>
public sealed record RepairStep(RepairStepKind Kind, RepairMode Mode, string? Volume = null)
{
    /// <summary>
    /// SFC's second run, which checks that the first run's repairs held. Added by the runner
    /// only after the first run repaired something.
    /// </summary>
    public bool IsSecondPass { get; init; }

    /// <summary>The tool's own name, as the person would look it up.</summary>
    [JsonIgnore]
    public string ToolName => Kind switch
    {
        RepairStepKind.RestorePoint => "System Restore",
        RepairStepKind.Chkdsk => "CHKDSK",
        RepairStepKind.Dism => "DISM",
        _ => "SFC",
    };

    /// <summary>What the step does, in a few words, for its row and the progress line.</summary>
    [JsonIgnore]
    public string Title => (Kind, Mode) switch
    {
        (RepairStepKind.RestorePoint, _) => "Create a restore point",
        (RepairStepKind.Chkdsk, _) => Volume is null ? "Check the drive" : "Check drive " + Volume,
        (RepairStepKind.Dism, RepairMode.Repair) => "Repair the component store",
        (RepairStepKind.Dism, _) => "Check the component store",
        _ when IsSecondPass => "Confirm SFC's repairs held",
        (_, RepairMode.Repair) => "Repair system files",
        _ => "Check system files",
    };
}
