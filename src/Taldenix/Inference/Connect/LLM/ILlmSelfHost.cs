using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Embedding;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Operator-facing self-host connector for LLM workloads.
/// </summary>
public interface ILlmSelfHost
{
    /// <summary>
    /// List the engines currently registered against this self-host endpoint.
    /// </summary>
    Task<IReadOnlyList<LlmSelfHostEngine>> ListEnginesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Return a pure-inference adapter bound to the named engine.
    /// </summary>
    Task<ILlmInference> GetInferenceAsync(string engineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Return an inference-only adapter for an embedding model.
    /// </summary>
    Task<IEmbeddingInference> GetEmbeddingInferenceAsync(string engineId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Return the capability matrix advertised by the named engine for the
    /// named model.
    /// </summary>
    LlmCapabilities GetCapabilities(string engineId, string modelId);
}
