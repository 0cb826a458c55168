/*
 * Immutable records carry session access lists and workspace requests over the remote protocol: an
 * access record reports a revision with inherited, granted and read entries, a save record carries
 * granted and read entries with a session id and revision, and workspace records describe or
 * request directories and mapped repositories.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

public sealed record RemoteWorkerStarted(Guid WorkerId);

public sealed record RemoteSessionAccess(
    long Revision,
    IReadOnlyList<string> Inherited,
    IReadOnlyList<string> Granted,
    string? Primary,
    bool WorkspacePending)
{
    /// <summary>
    /// Both read lists start empty rather than null when an initializer leaves them out.
    /// </summary>
    public IReadOnlyList<string> Read { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InheritedRead { get; init; } = Array.Empty<string>();
}

public sealed record RemoteSessionAccessSave(
    Guid SessionId,
    long Revision,
    IReadOnlyList<string> Granted,
    string? Primary)
{
    public IReadOnlyList<string> Read { get; init; }
}

public sealed record RemoteSessionWorkspace(
    string WorkingDirectory,
    bool MappingComplete,
    IReadOnlyList<RemoteMappedRepository> Repositories);

public sealed record RemoteMappedRepository(
    string Name,
    string WorktreePath,
    string? CommonDirectory,
    string? ConfiguredBase);

public sealed record RemoteWorkspaceCreate(
    Guid SessionId,
    string Branch,
    string? SourceRef,
    string? Repository);

public sealed record RemoteWorkspaceSelect(
    Guid SessionId,
    string Path);
