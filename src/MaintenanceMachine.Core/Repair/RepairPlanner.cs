namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Builds the list of commands Repair Everything runs, in the safe order
/// CHKDSK -> DISM -> SFC, with CHKDSK first for every volume that is checked.
///
/// The order matters and must not be "fixed" later:
///   - CHKDSK first because DISM and SFC read and write thousands of files - a file system with
///     errors makes them unreliable.
///   - DISM before SFC because SFC uses the Windows component store as its source of known-good
///     files. If DISM can't reach the store (no internet, for example) SFC reports corrupt files
///     it cannot replace.
///
/// CHKDSK runs against the system volume by default. Other volumes are passed in by the caller.
/// </summary>
public static class RepairPlanner
{
    /// <summary>
    /// Drive letter (with colon) the Windows folder lives on - normally C:. Repair Everything
    /// scans this volume by default.
    ///
    /// Uses the Windows folder, falling back to the system directory and then to C:.
    /// </summary>
    public static string SystemVolume { get; } =
        VolumeOf(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
     ?? VolumeOf(Environment.SystemDirectory)
     ?? "C:";

    /// <summary>The volume a path lives on - the drive letter plus its colon, e.g. "O:" - or null
    /// if it isn't a local lettered path (UNC shares and relative paths have no drive letter).</summary>
    public static string? VolumeOf(string path) =>
        path is { Length: >= 2 } && char.IsAsciiLetter(path[0]) && path[1] == ':'
            ? char.ToUpperInvariant(path[0]) + ":"
            : null;

    // Every step Repair Everything knows about, in run order for Repair mode. Preview simply skips
    // the restore point - its commands are read-only, so there's nothing to protect against.
    public static IReadOnlyList<RepairStep> FullSequence(
        RepairMode mode,
        IEnumerable<string>? extraVolumes = null,
        string? systemVolume = null)
    {
        // An explicit systemVolume is used exactly as passed; only the extra volumes are
        // upper-cased below.
        var system = systemVolume ?? SystemVolume;
        var steps = new List<RepairStep>();

        if (mode == RepairMode.Repair)
        {
            steps.Add(new RepairStep(RepairStepKind.RestorePoint, mode));
        }

        // CHKDSK on the Windows drive always, even if it wasn't picked explicitly - everything
        // after it depends on the file system being sound.
        steps.Add(new RepairStep(RepairStepKind.Chkdsk, mode, system));

        // The system volume is dropped from the extras so it isn't checked twice. Case is ignored,
        // so system "C:" with extras ["c:", "d:"] gives CHKDSK on C: then D:. Repeated extras are
        // not merged, and each one adds its own step.
        foreach (var volume in (extraVolumes ?? Array.Empty<string>())
                     .Where(v => !string.Equals(v, system, StringComparison.OrdinalIgnoreCase)))
        {
            // Upper-cased so the volume matches the "X:" form that VolumeOf returns.
            steps.Add(new RepairStep(RepairStepKind.Chkdsk, mode, volume.ToUpperInvariant()));
        }

        // DISM and SFC come only after every CHKDSK step, and DISM always comes before SFC.
        steps.Add(new RepairStep(RepairStepKind.Dism, mode));
        steps.Add(new RepairStep(RepairStepKind.Sfc, mode));
        return steps;
    }

    public static IReadOnlyList<RepairStep> Single(RepairTool tool, RepairMode mode, string? volume = null)
    {
        // Any tool other than Chkdsk or Dism falls through to SFC.
        var step = tool switch
        {
            RepairTool.Chkdsk => new RepairStep(RepairStepKind.Chkdsk, mode, (volume ?? SystemVolume).ToUpperInvariant()),
            RepairTool.Dism => new RepairStep(RepairStepKind.Dism, mode),
            _ => new RepairStep(RepairStepKind.Sfc, mode),
        };

        // The restore point only applies to Repair mode, and only in front of DISM and SFC.
        if (mode != RepairMode.Repair || tool == RepairTool.Chkdsk)
        {
            // A CHKDSK run alone never gets a restore point, even in Repair mode.
            return new[] { step };
        }

        return new[]
        {
            new RepairStep(RepairStepKind.RestorePoint, mode),
            step,
        };
    }

    public static string OrderNote(RepairTool tool) => tool switch
    {
        RepairTool.Chkdsk =>
            "Step 1 of the safe order. Checks the drive's file system first, because the other two tools read and write thousands of files.",
        RepairTool.Dism =>
            "Step 2 of the safe order. Repairs Windows' store of known-good files, which SFC uses as its source. Run CHKDSK first if you haven't.",
        _ =>
            "Step 3 of the safe order. Repairs Windows system files from the component store. If it can't fix everything, run DISM first, then SFC again.",
    };
}
