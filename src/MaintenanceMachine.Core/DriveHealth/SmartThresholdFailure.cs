namespace MaintenanceMachine.Core.DriveHealth;

/// <summary>A SMART attribute that has reached the drive's own failure threshold.</summary>
public sealed record SmartThresholdFailure(int AttributeId, string Name, int Current, int Threshold);
