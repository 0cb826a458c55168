using Taldenix.Agent.Host.Core.Engines;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference.Engine.Remote;

/// <summary>
/// The engine process could not produce a result. When the process ended, <see cref="Exit"/> is the evidence.
/// </summary>
public class RemoteEngineException(string message, EngineExit? exit = null, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>The process collection outcome. Null when the request itself was refused.</summary>
    public EngineExit? Exit { get; } = exit;
}

/// <summary>
/// The engine's load report said the model is not usable. <see cref="Report"/> is the same typed value
/// the in-process engine would have returned.
/// </summary>
public sealed class RemoteEngineLoadException(EngineLoadReport report, string message, EngineExit exit)
    : RemoteEngineException(message, exit)
{
    /// <summary>The engine's own account.</summary>
    public EngineLoadReport Report { get; } = report;
}

/// <summary>
/// The process was started, but it does not speak this protocol version.
/// </summary>
public sealed class RemoteEngineVersionException(string message, EngineExit exit)
    : RemoteEngineException(message, exit);

/// <summary>
/// The process ended while a request was being answered. The caller reads the exit status to learn why.
/// </summary>
public sealed class RemoteEngineCrashedException(string message, EngineExit exit, Exception? inner = null)
    : RemoteEngineException(message, exit, inner);

/// <summary>
/// The engine understood the request and refused it, or its library failed on it. The process was
/// available to answer, so there is no exit status.
/// </summary>
public sealed class RemoteEngineRequestException(int code, string message, string? libraryError)
    : RemoteEngineException(message)
{
    /// <summary>
    /// The JSON-RPC error code the engine answered with, kept so callers can tell refusal kinds
    /// apart.
    /// </summary>
    public int Code { get; } = code;
    /// <summary>
    /// Set only when the engine reported a library failure; null for every other refusal.
    /// </summary>
    public string? LibraryError { get; } = libraryError;
}
