using CommunityToolkit.Mvvm.ComponentModel;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>Un volumen elegible para la verificación de disco de la página: la letra y su rótulo.</summary>
public sealed partial class VolumeOption : ObservableObject
{

    public VolumeOption(string letter, string label)
    {
        Letter = letter;
        Label = label;
    }

    /// <summary>La letra de la unidad.</summary>
    public string Letter { get; }

    /// <summary>El rótulo que se muestra para el volumen.</summary>
    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;
}
