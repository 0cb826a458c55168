using System;
using System.Threading.Tasks;
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Settings session of an inference engine for one connection; disposing it releases the model list.</summary>
public sealed record EngineSettings(
    IInferenceSettingsManager Manager,
    InferenceSettings Settings,
    InferenceSetupDefinition Kind,
    string ConnectionId,
    ConnectionName Name,
    IAsyncDisposable ModelList) : IAsyncDisposable
{
    /// <summary>
    /// Disposing the session only disposes ModelList; Manager and the other members are left as
    /// they are.
    /// </summary>
    public ValueTask DisposeAsync() => ModelList.DisposeAsync();
}
