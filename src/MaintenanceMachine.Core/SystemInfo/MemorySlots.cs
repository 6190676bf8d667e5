namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>Memory slot inventory from SMBIOS: how many sticks the motherboard holds and the ceiling.</summary>
public sealed record MemorySlots(int? Count, long? MaxBytes);
