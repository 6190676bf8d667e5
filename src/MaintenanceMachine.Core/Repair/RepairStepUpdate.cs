/*
 * Pairs a repair step and its index with a status; the outcome defaults to null.
 */
namespace MaintenanceMachine.Core.Repair;

public sealed record RepairStepUpdate(int Index, RepairStep Step, StepStatus Status, StepOutcome? Outcome = null);
