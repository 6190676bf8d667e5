namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Whether a requested repair will happen at the next restart.
/// </summary>
public interface IBootCheckState
{
    /// <summary>
    /// The boot programs waiting to run - the same list Windows runs at startup. Null when
    /// the list couldn't be read.
    /// </summary>
    IReadOnlyList<string>? BootExecute();

    /// <summary>
    /// Whether a drive will be checked at the next restart.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Null when the answer is not there to give.</b>
    /// </para>
    /// </remarks>
    bool? IsDirty(string volume);
}
