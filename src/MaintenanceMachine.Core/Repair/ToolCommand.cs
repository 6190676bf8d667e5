namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// A fully specified command for one repair step. Kept separate from the process runner so the
/// exact arguments each mode uses can be asserted on without starting dism.exe.
/// </summary>
public sealed record ToolCommand(string FileName, string Arguments, OutputCapture Capture, string? StandardInput = null);
