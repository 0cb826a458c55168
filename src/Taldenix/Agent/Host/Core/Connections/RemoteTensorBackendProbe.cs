/*
 * Answers a tensor backend availability check by sending the request to a probe launch of the
 * remote engine and reading the backend availability back from its answer.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core.Drivers;
using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Host.Inference.Engine.Remote;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>
/// Answers a tensor engine's backend check in a probe process of the engine library, so native code
/// is only ever loaded outside the host.
/// </summary>
internal sealed class RemoteTensorBackendProbe(IEngineLauncher launcher, DriverStore drivers, RemoteEngineBinding binding) : ITensorBackendProbe
{
    public async Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The request is carried as serialized JSON together with the protocol version, the bound
        // library version and the target runtime identifier, so the engine reads it with its own
        // contract.
        var probe = new EngineProbe(EngineProtocol.Version, binding.LibraryVersion, request.TargetRid, [],
            JsonSerializer.SerializeToElement(request, TensorJson.BackendProbeRequest));
        // The binding provides both the probe-purpose launch and the options; the driver store is
        // passed on so the probe can draw drivers for the check.
        var answer = await RemoteBackendProbe.ProbeAsync(launcher, drivers, RemoteEngineBinding.DriverId,
            binding.Launch(EngineProcessPurpose.Probe), probe, binding.Options, cancellationToken).ConfigureAwait(false);
        // Any answer whose availability is not a JSON object throws instead of returning a
        // default.
        return answer.Result.Availability is { ValueKind: JsonValueKind.Object } availability
            ? JsonSerializer.Deserialize(availability, TensorJson.BackendAvailability)!
            : throw new InvalidOperationException("The engine's probe answered no backend availability.");
    }
}
