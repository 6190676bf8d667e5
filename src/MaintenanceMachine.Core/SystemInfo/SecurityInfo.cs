namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>
/// Whether the hardware-backed security baseline is actually in place. Each axis is its own
/// Nullable because every one of them can be *undetectable* rather than merely "off".
/// Null is "we could not tell", and the report says so instead of printing a reassuring nothing.
/// </summary>
public sealed record SecurityInfo(
    bool? TpmPresent,
    bool? TpmEnabled,
    string? TpmVersion,
    bool? SecureBoot,
    IReadOnlyList<BitLockerVolume> BitLocker);
