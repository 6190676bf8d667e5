namespace MaintenanceMachine.Core.SystemInfo;

/// <summary>DriveInfo for one mounted volume.</summary>
public sealed record VolumeInfo(
    string Letter,
    string? Label,
    string? FileSystem,
    long TotalBytes,
    long FreeBytes,
    bool IsWindowsDrive)
{
    /// <summary>Free space as a fraction of the volume (0 when TotalBytes is zero).</summary>
    public double FreeFraction => TotalBytes > 0 ? (double)FreeBytes / TotalBytes : 0;
}
