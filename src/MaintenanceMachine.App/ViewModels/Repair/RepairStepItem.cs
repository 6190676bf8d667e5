/*
 * Wraps one repair step as a bindable row. Title and tool name are read from the step, while
 * status, summary, details, technical lines and duration are observable fields that callers set,
 * each change raising a property-changed notice.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>One repair step for the page's progress list.</summary>
public sealed partial class RepairStepItem : ObservableObject
{

    public RepairStepItem(RepairStep step)
    {
        Step = step;
    }

    /// <summary>The runner's step this row stands for.</summary>
    public RepairStep Step { get; }

    /// <summary>
    /// Title and ToolName are read from Step on every get and raise no change notice of their own.
    /// </summary>
    public string Title => Step.Title;

    public string ToolName => Step.ToolName;

    /// <summary>The explanation of this row's kind of step.</summary>
    public System.Collections.Generic.IReadOnlyList<ExplanationSection> Explanation =>
        RepairExplainer.For(Step.Kind);

    /// <summary>
    /// A Status change also raises a notice for StatusText, which is computed from Status and would
    /// otherwise show stale text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private StepStatus _status;

    [ObservableProperty]
    private string? _summary;

    /// <summary>This tool's detail lines.</summary>
    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<string> _details = System.Array.Empty<string>();

    /// <summary>The tool's technical detail.</summary>
    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<string>? _technical;

    [ObservableProperty]
    private string? _duration;

    /// <summary>
    /// Maps each status to its shown words, so Succeeded gives "Done" and Skipped gives "Not run";
    /// any value not listed gives an empty string.
    /// </summary>
    public string StatusText => Status switch
    {
        StepStatus.Waiting => "Waiting",
        StepStatus.Running => "Running",
        StepStatus.Succeeded => "Done",
        StepStatus.Attention => "Needs attention",
        StepStatus.Failed => "Didn't complete",
        StepStatus.Skipped => "Not run",
        StepStatus.Cancelled => "Cancelled",
        StepStatus.WaitingForRestart => "Waiting for restart",
        _ => string.Empty,
    };
}
