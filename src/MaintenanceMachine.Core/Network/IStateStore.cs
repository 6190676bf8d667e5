namespace MaintenanceMachine.Core.Network;

/// <summary>
/// Keeps one piece of state between runs.
/// </summary>
/// <typeparam name="T">What is kept.</typeparam>
public interface IStateStore<T>
    where T : class
{
    /// <summary>
    /// The stored value, or null when nothing has been stored.
    /// </summary>
    T? Load();

    /// <summary>
    /// Writes the value.
    /// </summary>
    void Save(T value);

    /// <summary>
    /// Removes it.
    /// </summary>
    void Clear();
}
