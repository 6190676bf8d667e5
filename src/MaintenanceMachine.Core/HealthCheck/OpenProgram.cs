using System.Collections.Generic;

namespace MaintenanceMachine.Core.HealthCheck;

/// <summary>A program currently open: its friendly name and the running processes behind it.</summary>
public sealed record OpenProgram(string Name, IReadOnlyList<string> Processes);
