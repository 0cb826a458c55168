/*
 * Immutable positional records that group memory-source identifiers, revisions, save settings and
 * engine status into single values, each compared by value across all its fields.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Agent.Remote;

public sealed record RemoteMemorySourceRevision(Guid SourceId, long Revision);
/// <summary>
/// Two exclusion sets of the same type travel together: Exclusions and RemoveExclusions.
/// </summary>
public sealed record RemoteMemorySave(Guid SourceId, long ExpectedRevision, string Name, string RootPath, RemoteMemoryExclusions Exclusions, RemoteMemoryExclusions RemoveExclusions);
public sealed record RemoteMemoryRemove(Guid SourceId, long Revision);
public sealed record RemoteMemoryProcessing(RemoteMemoryConfiguration Configuration, IReadOnlyList<RemoteMemoryEngine> Engines);
public sealed record RemoteMemoryConfiguration(long Revision, IReadOnlyList<string> OcrLanguages);
/// <summary>
/// Only MissingFile, Progress and Failure are declared nullable.
/// </summary>
public sealed record RemoteMemoryEngine
    ( string Kind
    , string Name
    , string State
    , string Location
    , int FileCount
    , long Size
    , string License
    , string? MissingFile
    , RemoteMemoryEngineProgress? Progress
    , string? Failure
    );
