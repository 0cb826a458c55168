/*
 * Answers the diagnostic.workspace command with a JSON snapshot of one workspace for a verified
 * owner: configuration hash, profiles, build actions, prerequisite states, recent runs and stored
 * artifacts. The owner is checked first, then resolved to a file scope, then the requested
 * workspace's configuration is loaded. Each of those steps stops on failure with an unsuccessful
 * result and a message. The coordinator supplies the owner's run store and its in-memory latest
 * run. A run in the running state is listed ahead of stored runs, and artifacts of runs the
 * coordinator still holds are marked not removable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.BuildTool;

internal sealed class DiagnosticWorkspaceCommand : IPluginCommandHandler
{
    private readonly BuildRunCoordinator coordinator;
    private readonly IFileAccess files;
    private readonly IBackgroundWorkers workers;
    private readonly ISessionManager sessions;

    public const string CommandId = "diagnostic.workspace";
    /// <summary>
    /// Caps the latestRuns array, including a live run entry if one is added.
    /// </summary>
    public const int LatestRuns = 5;
    /// <summary>
    /// Maximum number of artifacts requested from the store; the totals reported beside them come
    /// from the same store call.
    /// </summary>
    public const int ListedArtifacts = 50;

    public DiagnosticWorkspaceCommand(
        BuildRunCoordinator coordinator,
        IFileAccess files,
        IBackgroundWorkers workers,
        ISessionManager sessions)
    {
        this.coordinator = coordinator;
        this.files = files;
        this.workers = workers;
        this.sessions = sessions;
    }

    public async ValueTask<CommandResult> ExecuteAsync(
        CommandInvocation request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ConversationOwner? owner = await CommandOwners.ValidateAsync(request, workers, cancellationToken)
            .ConfigureAwait(false);
        if (owner is null) return new(false, CommandOwners.Unavailable);

        // The workspace must be a JSON string; a missing, null or non-string value is rejected
        // after the owner check has passed.
        string? requested = Text(request.Arguments, "workspace");
        if (requested is null) return new(false, "The workspace argument is required.");
        IFileScope? scope = await CommandOwners.ScopeAsync(files, sessions, owner, cancellationToken)
            .ConfigureAwait(false);
        if (scope is null) return new(false, CommandOwners.Unavailable);
        (WorkspaceConfiguration? configuration, string? failure) =
            await SessionWorkspaces.ConfigurationAsync(scope, requested, cancellationToken).ConfigureAwait(false);
        if (configuration is null) return new(false, failure);
        var prerequisites = await BuildDiscovery.PrerequisitesAsync(scope, configuration, cancellationToken)
            .ConfigureAwait(false);
        var store = await coordinator.StoreAsync(owner, cancellationToken).ConfigureAwait(false);
        var latest = new JsonArray();
        BuildRun? running = coordinator.LatestFor(owner);
        // A run in the running state is listed first, with a null endedAt.
        if (running is { Snapshot.State: "running" })
            latest.Add(new JsonObject
            {
                ["runId"] = running.Id.ToString("D"),
                ["state"] = "running",
                ["action"] = running.Request.Target,
                ["endedAt"] = null
            });
        // Up to LatestRuns stored runs are fetched, and the break trims the array when a live run
        // took a slot, e.g. one live run plus four stored entries.
        foreach (var item in await store.ListAsync(LatestRuns, cancellationToken).ConfigureAwait(false))
        {
            if (latest.Count == LatestRuns) break;
            latest.Add(new JsonObject
            {
                ["runId"] = item.RunId.ToString("D"),
                ["state"] = item.State,
                ["action"] = RunOutcome.Text(item.RunData["target"]),
                ["endedAt"] = item.EndedAt is { } ended ? BuildRunStore.Time(ended) : null
            });
        }
        var artifacts = new JsonArray();
        var artifactState = await store.ListArtifactsAsync(ListedArtifacts, cancellationToken).ConfigureAwait(false);
        foreach (var artifact in artifactState.Items)
        {
            // The text after the first four characters, the length of "run:", is parsed as a run
            // Guid; ids that don't parse are never treated as held.
            var heldByRun = Guid.TryParse(artifact.ArtifactId["run:".Length..], out var runId) &&
                coordinator.IsHeld(runId);
            artifacts.Add(new JsonObject
            {
                ["artifactId"] = artifact.ArtifactId,
                ["sizeBytes"] = artifact.SizeBytes,
                ["removable"] = artifact.Removable && !heldByRun,
                ["reason"] = heldByRun ? "The run still holds its process or reservation." : artifact.Reason
            });
        }
        var value = new JsonObject
        {
            ["workspace"] = configuration.Workspace,
            ["configHash"] = configuration.ConfigHash,
            ["profiles"] = BuildWorkspaceResults.ProfileNames(configuration),
            ["actions"] = new JsonArray(configuration.Configuration.BuildActions.Select(action => (JsonNode)new JsonObject
            {
                ["name"] = action.Name,
                ["purpose"] = action.Purpose
            }).ToArray()),
            ["prerequisites"] = new JsonArray(prerequisites.Select(prerequisite => (JsonNode)new JsonObject
            {
                ["name"] = prerequisite.Name,
                ["state"] = prerequisite.State,
                ["detail"] = prerequisite.Detail
            }).ToArray()),
            ["latestRuns"] = latest,
            ["artifacts"] = artifacts,
            ["artifactsTotal"] = artifactState.Total,
            ["artifactsBytes"] = artifactState.Bytes
        };
        // Success carries the object converted to a JsonElement and no message.
        return new(true, null, JsonNodes.ToElement(value));
    }

    /// <summary>
    /// Returns the named string property, or null when arguments isn't an object, the property is
    /// absent, or its value isn't a string, JSON null included.
    /// </summary>
    private static string? Text(JsonElement arguments, string name)
    {
        return arguments.ValueKind == JsonValueKind.Object &&
            arguments.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }
}
