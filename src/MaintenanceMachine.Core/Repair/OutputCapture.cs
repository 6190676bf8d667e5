namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// How a tool's output is read.
/// </summary>
public enum OutputCapture
{
    /// <summary>Through a pipe, in the OEM code page.</summary>
    PipeOem,

    /// <summary>Through a pseudo console.</summary>
    PseudoConsole
}
