using System.Collections.Generic;

using MaintenanceMachine.Core.Repair;

namespace MaintenanceMachine.App.ViewModels.Repair;

/// <summary>Una tarjeta de "Reparación de Windows": una herramienta, con su título, descripción, avisos y sus dos botones.</summary>
/// <param name="Tool">La herramienta que representa la tarjeta.</param>
/// <param name="Title">El título de la tarjeta.</param>
/// <param name="Description">Una línea que la describe.</param>
/// <param name="OrderNote">El aviso de orden, si lo tiene; si no, <see langword="null"/>.</param>
/// <param name="CheckLabel">Texto del botón de verificación, o <see langword="null"/>.</param>
/// <param name="RepairLabel">Texto del botón de reparación; <see langword="null"/> si no hay reparación.</param>
public sealed record RepairToolCard(
    RepairTool Tool,
    string Title,
    string Description,
    string? OrderNote,
    string? CheckLabel,
    string? RepairLabel)
{

    /// <summary>Cierto si la tarjeta tiene un botón de reparación que mostrar.</summary>
    public bool CanRepair => RepairLabel is not null;

    /// <summary>La explicación de esta herramienta.</summary>
    public IReadOnlyList<ExplanationSection> Explanation => RepairExplainer.For(Tool);

    /// <summary>El parámetro de comando del botón de comprobación.</summary>
    public string CheckParameter => $"{Tool}:check";

    /// <summary>El parámetro de comando del botón de reparación.</summary>
    public string RepairParameter => $"{Tool}:repair";
}
