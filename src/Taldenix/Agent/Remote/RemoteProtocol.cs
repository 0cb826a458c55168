using System;
using System.Collections.Generic;
using System.Text.Json;
namespace Taldenix.Agent.Remote;

/// <summary>One recorded remote build run.</summary>
public sealed record RemoteBuildRun(Guid RunId, Guid OwnerId, string Target, string State, DateTimeOffset Started, DateTimeOffset? EndedAt);

/// <summary>Capped remote build run inventory.</summary>
public sealed record RemoteBuildRuns(IReadOnlyList<RemoteBuildRun> Runs, int Omitted, int? Next);

/// <summary>A remote build/run request.</summary>
public sealed record RemoteBuildStartRequest(string Kind, string ActionName, IReadOnlyDictionary<string, string> ActionValues, string Operation, string Target, string TestProject, JsonElement? Selection, string Configuration, string Framework, string Profile, bool Restore, bool NoBuild, string Workspace, int TimeoutMs = 600000);
/// <summary>Carries a remote build/run request into a session.</summary>
public sealed record RemoteBuildStart(Guid SessionId, RemoteBuildStartRequest Start);

/// <summary>Remote build/run that was accepted.</summary>
public sealed record RemoteBuildStarted(Guid RunId);
