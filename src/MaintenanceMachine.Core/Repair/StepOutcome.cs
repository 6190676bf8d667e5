namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// How one step ended, in words the person can act on, with the flags that decide what is
/// offered next (NextSteps) and what is kept between runs.
/// </summary>
/// <param name="Summary">One line: what happened.</param>
/// <param name="Details">The sentences under it: what it means and what to do.</param>
/// <param name="NeedsRestart">A restart finishes what the step did.</param>
/// <param name="RepairedSomething">The step repaired damage.</param>
/// <param name="FileSystemNeedsFix">CHKDSK found problems that can only be fixed at a restart.</param>
/// <param name="CouldNotRepair">Damage was found that the step couldn't repair.</param>
/// <param name="RestartRequiredByWindows">DISM itself said Windows must restart (exit code 3010).</param>
/// <param name="OnlyOldCopies">All the damage DISM found is in superseded copies Windows doesn't run.</param>
/// <param name="DetectedCorruption">DISM's count of damage found, when its log gave one.</param>
/// <param name="RepairedCorruption">DISM's count of damage repaired, when its log gave one.</param>
/// <param name="AnotherRunActive">Nothing ran, because another repair was already running.</param>
public sealed record StepOutcome(
    StepStatus Status,
    string Summary,
    IReadOnlyList<string> Details,
    bool NeedsRestart = false,
    bool RepairedSomething = false,
    bool FileSystemNeedsFix = false,
    bool CouldNotRepair = false,
    bool RestartRequiredByWindows = false,
    bool OnlyOldCopies = false,
    int? DetectedCorruption = null,
    int? RepairedCorruption = null,
    bool AnotherRunActive = false)
{
    /// <summary>
    /// The files SFC named, for a settled result: empty for a clean scan, null when SFC's list
    /// wasn't complete. A list here replaces the files known to keep coming back.
    /// </summary>
    public IReadOnlyList<string>? SfcFiles { get; init; }

    /// <summary>Files SFC reports again and again, which are Windows' issue rather than damage.</summary>
    public IReadOnlyList<string>? RecurringFiles { get; init; }

    /// <summary>Lines for the technical details, such as the file names SFC reported.</summary>
    public IReadOnlyList<string>? Technical { get; init; }

    /// <summary>The step was stopped by the person while its tool was running.</summary>
    public static StepOutcome Cancelled(RepairStep step) => new(StepStatus.Cancelled, "Cancelled",
        new[] { step.ToolName + " was stopped before it finished, so its result isn't known." });

    /// <summary>The run was cancelled before the step with this title started.</summary>
    public static StepOutcome Cancelled(string title) => new(StepStatus.Cancelled, "Not run — cancelled",
        new[] { $"The repair was cancelled before \"{title}\" started." });
}

/// <summary>One step of a finished run: the step, how it ended and how long it took.</summary>
public sealed record StepResult(RepairStep Step, StepOutcome Outcome, TimeSpan Duration);
