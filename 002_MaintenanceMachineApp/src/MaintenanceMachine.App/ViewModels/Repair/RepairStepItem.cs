using CommunityToolkit.Mvvm.ComponentModel;
using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>Un paso de reparación para la lista de progreso de la página.</summary>
public sealed partial class RepairStepItem : ObservableObject
{

    public RepairStepItem(RepairStep step)
    {
        Step = step;
    }

    /// <summary>El paso del motor que esta fila representa.</summary>
    public RepairStep Step { get; }

    public string Title => Step.Title;

    public string ToolName => Step.ToolName;

    /// <summary>La explicación del tipo de paso de esta fila.</summary>
    public System.Collections.Generic.IReadOnlyList<ExplanationSection> Explanation =>
        RepairExplainer.For(Step.Kind);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private StepStatus _status;

    [ObservableProperty]
    private string? _summary;

    /// <summary>Las líneas de detalle de esta herramienta.</summary>
    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<string> _details = System.Array.Empty<string>();

    /// <summary>El detalle técnico de la herramienta.</summary>
    [ObservableProperty]
    private System.Collections.Generic.IReadOnlyList<string>? _technical;

    [ObservableProperty]
    private string? _duration;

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
