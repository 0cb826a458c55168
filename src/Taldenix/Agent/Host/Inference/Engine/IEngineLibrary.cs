/*
 * Contract for an engine library that reports its version, answers probes and turns initialization
 * data into a loaded model.
 */
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;

using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Inference.Engine;

public interface IEngineLibrary
{
    string LibraryVersion { get; }

    Task<EngineProbeResult> ProbeAsync(EngineProbe probe, CancellationToken cancellationToken);

    Task<IEngineModel> LoadAsync(EngineInitialize initialize, CancellationToken cancellationToken);
}
