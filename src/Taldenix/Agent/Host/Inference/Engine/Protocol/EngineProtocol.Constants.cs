/*
 * Shared protocol values for host and engine: method names, version, error codes, lifecycle states
 * and the shutdown result.
 */
using Taldenix.Agent.Host.Engines;

using System;
using System.Text.Json;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

public static class EngineProtocol
{
    public const int Version = 3;
    /// <summary>
    /// These are const, so their values are copied into compiled callers; changing one needs both
    /// sides rebuilt to keep names matching.
    /// </summary>
    public const string Initialize = "engine/initialize";
    public const string Probe = "engine/probe";
    public const string Run = "engine/run";
    public const string Input = "engine/input";
    public const string InputEnd = "engine/inputEnd";
    public const string InputReady = "engine/inputReady";
    public const string Event = "engine/event";
    public const string Status = "engine/status";
    public const string Ping = "engine/ping";
    public const string Shutdown = "engine/shutdown";
}

/// <summary>Engine host-specific app error codes.</summary>
public static class EngineErrors
{
    /// <summary>
    /// Codes from -32010 to -32014 sit in the JSON-RPC range reserved for implementation-defined
    /// server errors.
    /// </summary>
    public const int LoadFailed = -32010;
    public const int VersionMismatch = -32011;
    public const int NoModelLoaded = -32012;
    public const int LibraryFailed = -32013;
    public const int EngineEnding = -32014;
    public const int InvalidRequest = -32600;
    public const int RequestCanceled = -32800;
}

/// <summary>host↔engine lifecycle states.</summary>
public enum EngineState
{
    /// <summary>
    /// Without explicit values Loading is 0, so a default EngineState reads as Loading.
    /// </summary>
    Loading,
    Loaded,
    Unloading,
    Failed,
    Stopping
}

public sealed record EngineShutdownResult(bool Released, string Diagnostic);
