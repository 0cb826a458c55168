using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
namespace Taldenix.Agent.Plugins.Remote;
/// <summary>The projects the operator's own context model can manage on the connected
/// machine — four operations, and nothing else: the model edits projects, it does not
/// get a shell on the other end.</summary>
internal static class RemoteProjectTools
{
    internal const string Folders = "remote_project_folders";
    internal const string Read = "remote_project_read";
    internal const string Save = "remote_project_save";
    internal const string Remove = "remote_project_remove";

    /// <summary>One model in a tool's own words: the same key on every call, which
    /// <see cref="Route"/> reads back.</summary>
    internal static string Key(RemoteModelRoute route)
        => $"{route.ConnectionId}/{route.ProviderId}/{route.ModelId}";

    internal static RemoteModelRoute? Route(string key)
    {
        // The limit of 3 keeps any further '/' inside the model id, so "c/p/a/b" reads as model
        // "a/b"; this only works while connection and provider ids hold no '/'.
        string[] parts = key.Split('/', 3);
        // All three parts must be non-empty; "c//m" or a key with fewer than two slashes gives
        // null, which callers report as a bad key.
        return parts is [{ Length: > 0 } connection, { Length: > 0 } provider, { Length: > 0 } model]
            ? new RemoteModelRoute(connection, provider, model)
            : null;
    }
}

internal sealed class RemoteProjectFoldersTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        (RemoteMessage reply, AgentToolResult? failure) = await RemoteAdmin.RequestAsync(
                link,
                input,
                "folders.list",
                new RemoteFoldersList(RemoteAdmin.OptionalText(input, "remoteFolder")),
                "folders",
                cancellationToken)
            .ConfigureAwait(false);
        return failure ?? AgentToolResult.Ok(reply.Body.GetRawText());
    }
}

internal sealed class RemoteProjectReadTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        RemoteProjectDetail? project = null;
        // With no usable projectId this still answers, with project null and only the vocabulary,
        // which is what a creation needs.
        if (RemoteTools.Id(input, "projectId") is { } projectId)
        {
            (RemoteMessage reply, AgentToolResult? stop) = await RemoteAdmin.RequestAsync(
                    link,
                    input,
                    "project.read",
                    new RemoteProjectRead(projectId),
                    "project",
                    cancellationToken)
                .ConfigureAwait(false);
            if (stop is not null)
                return stop;
            project = reply.Read<RemoteProjectDetail>();
        }
        (RemoteMessage options, AgentToolResult? failure) = await RemoteAdmin.RequestAsync(
                link,
                input,
                "project.options",
                RemoteEmpty.Value,
                "project.options",
                cancellationToken)
            .ConfigureAwait(false);
        if (failure is not null)
            return failure;
        RemoteProjectOptions choices = options.Read<RemoteProjectOptions>();
        // `icons` and `models` are the vocabulary a save accepts, in the words a save
        // takes them: an icon by name, a model as the key defaultModel takes.
        return RemoteTools.Json(new
        {
            project = project is null
                ? null
                : new
                {
                    projectId = project.Id,
                    name = project.Name,
                    agentName = project.AgentName,
                    icon = project.Icon,
                    color = project.Color,
                    instructions = project.Instructions,
                    projectFolder = project.WorkingDirectory,
                    grantedFolders = project.GrantedDirectories,
                    readFolders = project.ReadDirectories,
                    defaultModel = project.DefaultModel is { } model ? RemoteProjectTools.Key(model) : null,
                    filePermission = project.FilePermission,
                    workspaceRepositories = project.WorkspaceRepositories,
                    archivedTranscripts = project.ArchivedSessions,
                },
            icons = choices.Icons.Select(icon => icon.Name),
            models = choices.Models.Select(
                model => new { model = RemoteProjectTools.Key(model.Route), label = model.Label }),
            filePermissions = RemotePermissionModes.All,
        });
    }
}

internal sealed class RemoteProjectSaveTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        // A present id edits that project; an absent one creates. An edit reads the
        // current project first, because a save field left out keeps what the project has.
        RemoteProjectDetail? current = null;
        Guid? projectId = RemoteTools.Id(input, "projectId");
        if (projectId is { } id)
        {
            (RemoteMessage reply, AgentToolResult? stop) = await RemoteAdmin.RequestAsync(
                    link,
                    input,
                    "project.read",
                    new RemoteProjectRead(id),
                    "project",
                    cancellationToken)
                .ConfigureAwait(false);
            if (stop is not null)
                return stop;
            current = reply.Read<RemoteProjectDetail>();
        }
        // An edit keeps its folder unless one is given; a creation must name one.
        string? folder = RemoteAdmin.OptionalText(input, "projectFolder") ?? current?.WorkingDirectory;
        if (folder is null)
            return AgentToolResult.Error(
                "projectFolder must name the new project's folder, as remote_project_folders lists it.");
        // The default model may be named by its key; an empty key clears it, which an edit
        // needs expressed and an absent key leaves alone.
        RemoteModelRoute? defaultModel = current?.DefaultModel;
        if (RemoteAdmin.OptionalText(input, "defaultModel") is { } raw)
        {
            // An empty key clears the model; a non-empty key that does not parse is refused rather
            // than silently clearing it.
            defaultModel = raw.Length == 0 ? null : RemoteProjectTools.Route(raw);
            if (raw.Length > 0 && defaultModel is null)
                return AgentToolResult.Error("defaultModel must be a model key from remote_project_read.");
        }
        RemoteProjectEdit edit = new(
            projectId,
            RemoteAdmin.OptionalText(input, "projectName") ?? current?.Name ?? string.Empty,
            Text(input, "agentName", current?.AgentName),
            Text(input, "projectIcon", current?.Icon),
            Text(input, "projectColor", current?.Color),
            Text(input, "projectInstructions", current?.Instructions),
            folder,
            List(input, "grantedFolders") ?? current?.GrantedDirectories ?? Array.Empty<string>(),
            defaultModel,
            RemoteAdmin.OptionalText(input, "filePermission") ?? current?.FilePermission ?? "ReadOnly",
            List(input, "workspaceRepositories") ?? (current?.WorkspaceRepositories ?? Array.Empty<RemoteWorkspaceRepository>())
                .Select(entry => entry.Entry).ToArray())
        { ReadDirectories = List(input, "readFolders") };
        (RemoteMessage saved, AgentToolResult? failure) = await RemoteAdmin.RequestAsync(
                link,
                input,
                projectId is null ? "project.add" : "project.update",
                edit,
                "project",
                cancellationToken)
            .ConfigureAwait(false);
        return failure ?? AgentToolResult.Ok(saved.Body.GetRawText());
    }

    /// <summary>A text field with its absent case kept apart from its cleared one: absent
    /// keeps the current value, empty clears it, anything else replaces it.</summary>
    private static string? Text(JsonElement input, string name, string? current)
    {
        if (RemoteAdmin.OptionalText(input, name) is not { } typed)
            return current;
        // An empty string clears the field: "" becomes null, while an absent field keeps the
        // current value.
        return typed.Length == 0 ? null : typed;
    }

    /// <summary>An array of strings, or nothing when the field is absent or not an array;
    /// items that are not strings are skipped.</summary>
    private static IReadOnlyList<string>? List(JsonElement input, string name)
    {
        // Any non-array value, such as a string or null, counts as absent, so it keeps the current
        // list rather than clearing it; an empty array clears it.
        if (!input.TryGetProperty(name, out JsonElement values)
            || values.ValueKind != JsonValueKind.Array)
            return null;
        return values.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!)
            .ToArray();
    }
}

internal sealed class RemoteProjectRemoveTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        if (RemoteTools.Id(input, "projectId") is not { } projectId)
            return AgentToolResult.Error("projectId must be a project id from remote_destinations.");
        // Only a JSON true deletes; absent, false, or the string "true" archive the transcripts.
        bool delete = input.TryGetProperty("deleteTranscripts", out JsonElement flag)
            && flag.ValueKind == JsonValueKind.True;
        // `ok` states the outcome, archived or deleted, so a model reading the answer
        // knows which happened to the transcripts.
        (_, AgentToolResult? failure) = await RemoteAdmin.RequestAsync(
                link,
                input,
                "project.remove",
                new RemoteProjectRemove(projectId, delete),
                "ok",
                cancellationToken)
            .ConfigureAwait(false);
        // The reply body is not used; the outcome comes from the flag the request was sent with.
        return failure ?? RemoteTools.Json(new { ok = delete ? "deleted" : "archived" });
    }
}
