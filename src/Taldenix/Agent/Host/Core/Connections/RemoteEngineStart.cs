using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Starts a remote Tensor engine for one model.</summary>
/// <param name="model">The model the engine serves.</param>
/// <param name="onStatus">Receives the engine's status changes.</param>
/// <param name="cancellationToken">Token that cancels the start.</param>
/// <returns>The started remote engine.</returns>
internal delegate Task<RemoteTensorEngine> RemoteEngineStart(
    TensorModelKey model,
    Action<EngineStatus> onStatus,
    CancellationToken cancellationToken);
