using CommunityToolkit.Mvvm.ComponentModel;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>A volume the page's disk check can pick: its letter and its label.</summary>
public sealed partial class VolumeOption : ObservableObject
{

    public VolumeOption(string letter, string label)
    {
        Letter = letter;
        Label = label;
    }

    /// <summary>The drive letter.</summary>
    public string Letter { get; }

    /// <summary>The label shown for the volume.</summary>
    public string Label { get; }

    /// <summary>
    /// This is read only when a full run starts; the ticked letters become the plan's extra
    /// volumes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
