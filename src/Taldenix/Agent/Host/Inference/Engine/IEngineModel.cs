/*
 * Contract for a loaded model that exposes its load report and optional JSON data, runs requests
 * with streamed events, and shuts down.
 */
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;

using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Inference.Engine;

/// <summary>A model prepared inside the engine process.</summary>
public interface IEngineModel
{
    EngineLoadReport Load { get; }
    JsonElement? Capabilities { get; }
    JsonElement? Observation { get; }

    /// <summary>
    /// Events arrive through onEvent as JSON, and the final JSON result comes from the returned
    /// task.
    /// </summary>
    Task<JsonElement> RunAsync(
        EngineRunContext run,
        Func<JsonElement, CancellationToken, ValueTask> onEvent,
        CancellationToken cancellationToken);

    Task<EngineShutdownResult> ShutdownAsync(CancellationToken cancellationToken);
}
