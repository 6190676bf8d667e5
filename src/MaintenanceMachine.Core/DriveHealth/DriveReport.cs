namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>
/// Everything the UI needs to show one physical drive's health: what the OS
/// said about the drive, the raw SMART/NVMe readings, what those readings
/// mean, and the overall judgement.
/// </summary>
public sealed record DriveReport(
    PhysicalDrive Drive,
    RawHealthData Raw,
    DriveHealthData Data,
    DriveAssessment Assessment);
