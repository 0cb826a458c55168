/*
 * Immutable record types describing a remote MCP action with its result, a list of project names,
 * and memory sources whose exclusions list directories and file extensions.
 */
using System.Text.Json;

namespace Taldenix.Agent.Remote;

/// <summary>
/// Only Action and ControlKey are non-nullable; every other member may be null, and Entry keeps raw
/// JSON untyped.
/// </summary>
public sealed record RemoteMcpAct(
    string Action,
    string ControlKey,
    Guid? ProjectId,
    string? Name,
    JsonElement? Entry,
    bool? Enabled,
    bool? Granted,
    RemoteMcpToolFilter? Filter,
    string? AccountId,
    string? Label,
    Guid? AssignTo,
    string? SecretName);
public sealed record RemoteMcpResult(bool Succeeded, string Message, string ControlKey);
public sealed record RemoteMcpProjects(IReadOnlyList<string> Projects);
public sealed record RemoteMemorySources(IReadOnlyList<RemoteMemorySource> Sources);
public sealed record RemoteMemorySource(
    Guid SourceId,
    string Name,
    string Kind,
    string RootPath,
    string Application,
    RemoteMemoryExclusions Exclusions,
    long Revision,
    IReadOnlyList<string> Coverage);
public sealed record RemoteMemoryExclusions(
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> FileExtensions);
