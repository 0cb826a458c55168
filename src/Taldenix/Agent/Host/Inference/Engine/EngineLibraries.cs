using System.Text.Json;
using Taldenix.Agent.Host.Engines;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Inference.Engine;

/// <summary>Raised from `LoadAsync` when the library's own load reports a refusal, so the refusal travels to the client as what it is rather than as an error describing a crash.</summary>
public sealed class EngineLoadException(EngineLoadReport report, string message) : Exception(message)
{
    public EngineLoadReport Report { get; } = report;
}

/// <summary>Raised when a library's run reports a failure after which the engine can no longer serve its model.</summary>
public sealed class EngineModelFailedException(Exception inner) : Exception("The library failed during a run.", inner)
{
}

/// <summary>
/// Gives a model one run's id, request, shared frames and input stream, which the session closes
/// once the run finishes.
/// </summary>
public sealed class EngineRunContext(Guid operationId, JsonElement request, EngineFrames frames, EngineInput input)
{
    public Guid OperationId { get; } = operationId;
    public JsonElement Request { get; } = request;
    public EngineFrames Frames { get; } = frames;
    public EngineInput Input { get; } = input;
}
