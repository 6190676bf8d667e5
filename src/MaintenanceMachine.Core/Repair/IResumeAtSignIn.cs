namespace MaintenanceMachine.Core.Repair;

/// <summary>
/// Brings a repair back when the user next signs in.
/// </summary>
public interface IResumeAtSignIn
{
    /// <summary>
    /// Arranges it.
    /// </summary>
    void Schedule();

    /// <summary>
    /// Takes it away again.
    /// </summary>
    void Cancel();
}
