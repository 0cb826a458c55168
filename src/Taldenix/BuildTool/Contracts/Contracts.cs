/*
 * Immutable records carry build-tool data: the actions, profiles and workspaces a workspace
 * offers, with an optional problem text, the settings for starting one build, and summaries of
 * build runs.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.BuildTool.Contracts;

public sealed record BuildActionList(
    string Workspace,
    IReadOnlyList<BuildAction> Actions,
    IReadOnlyList<string> Profiles,
    string? Problem,
    IReadOnlyList<BuildWorkspace> Workspaces
);

public sealed record BuildWorkspace(string Path, string Name);

/// <summary>
/// A caller that omits TimeoutMs gets 600,000 milliseconds, which is ten minutes.
/// </summary>
public sealed record BuildStart(
    string Kind,
    string ActionName,
    IReadOnlyDictionary<string, string> ActionValues,
    string Operation,
    string? Target,
    string? TestProject,
    JsonElement? Selection,
    string? Configuration,
    string? Framework,
    string? Profile,
    bool Restore,
    bool NoBuild,
    string Workspace,
    int TimeoutMs = 600_000
);

/// <summary>
/// EndedAt is nullable, so a run can be listed before it has an end time.
/// </summary>
public sealed record BuildRunView(
    Guid RunId,
    ConversationOwner Owner,
    string? Target,
    string State,
    DateTimeOffset Started,
    DateTimeOffset? EndedAt);

public sealed record BuildRunList(
    IReadOnlyList<BuildRunView> Runs,
    int Omitted,
    int? Next);
