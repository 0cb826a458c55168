using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>
/// Builds a model listing for configured connections.
/// </summary>
public interface IModelListings
{
    /// <summary>
    /// Reads the model listings of the configured connections.
    /// </summary>
    Task<IReadOnlyList<ConnectionModels>> ReadAsync(CancellationToken cancellationToken = default);
}
