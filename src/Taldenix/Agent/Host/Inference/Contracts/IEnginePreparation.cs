namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>
/// Makes whatever a connection needs present before it can serve.
/// </summary>
public interface IEnginePreparation
{
    /// <summary>
    /// Makes this connection ready to serve, reporting progress through <paramref name="notice"/>.
    /// </summary>
    Task PrepareAsync(
        string connectionId,
        Func<string, Task> notice,
        CancellationToken cancellationToken);
}
