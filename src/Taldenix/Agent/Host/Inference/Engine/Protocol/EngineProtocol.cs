using System.Collections.Generic;
using System.Text.Json;
using Taldenix.Agent.Host.Engines;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>
/// What the host sends an engine once it is connected: the selected version,
/// every candidate driver, and where this engine reads models from and works.
/// </summary>
public sealed record EngineInitialize(
    int ProtocolVersion,
    string LibraryVersion,
    string ConnectionId,
    string ImplementationId,
    JsonElement Configuration,
    JsonElement Definition,
    string ModelStore,
    string ScratchDirectory,
    string Rid,
    IReadOnlyList<DriverCandidate> Candidates);

/// <summary>
/// What an engine reports after acting on EngineInitialize.
/// </summary>
public sealed record EngineInitialized(
    EngineLoadReport Load,
    JsonElement? Capabilities);

/// <summary>
/// Asks an engine what its drivers can run.
/// </summary>
public sealed record EngineProbe(
    int ProtocolVersion,
    string LibraryVersion,
    string Rid,
    IReadOnlyList<DriverCandidate> Candidates,
    JsonElement? Request = null);
