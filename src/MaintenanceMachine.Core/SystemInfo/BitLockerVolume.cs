namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>BitLocker protection status for one volume. <see cref="Protected"/> is null when unavailable (non-elevated).</summary>
public sealed record BitLockerVolume(
    string Letter,
    bool? Protected,
    int? ConversionStatus = null,
    int? EncryptedPercent = null);
