/*
 * Keeps a cache of the user or project layer of each structured plugin setting and sends item
 * edits through the plugin settings. ChangeAsync calls Invalidate after every change attempt, so
 * the cached layer is dropped. A generation counter shared under one lock stops a read that
 * overlapped an invalidation from caching a stale layer.
 */
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>Caches each server settings origin and funnels item changes through the plugin settings.</summary>
internal sealed class McpSettingItems(IPluginSettings settings)
{
    private readonly IPluginSettings settings = settings;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by setting key and project id, where a null id stands for the user layer; only touched
    /// under gate.
    /// </summary>
    private readonly Dictionary<(string Key, Guid? ProjectId), StructuredOriginView> views = [];
    /// <summary>
    /// Raised by every Invalidate, for any key; ReadAsync compares it before and after its fetch to
    /// decide whether the result may be cached.
    /// </summary>
    private long generation;

    internal McpLog? Log { get; set; }

    internal async Task<StructuredOriginView> ReadAsync(string key, Guid? projectId, CancellationToken cancellationToken)
    {
        long seen;
        // The generation is read under the same lock as the cache miss, so any Invalidate after
        // this point makes the later store skip.
        lock (this.gate) { if (this.views.TryGetValue((key, projectId), out var view)) return view; seen = this.generation; }
        var wanted = projectId.HasValue ? StructuredOriginKind.Project : StructuredOriginKind.User;
        // With a project id only the Project origin is accepted, otherwise only the User origin;
        // if there is no match the read throws instead of returning another layer.
        var origin = (await this.settings.GetStructuredAsync(key, Context(projectId), cancellationToken).ConfigureAwait(false)).Origins.FirstOrDefault(item => item.Origin.Kind == wanted)
            ?? throw new InvalidOperationException($"The setting {key} has no {(projectId is null ? "user" : "project")} layer.");
        // If the generation moved meanwhile, say from 5 to 6, the fetched layer is still returned
        // but not cached, so the next read fetches again.
        lock (this.gate) if (this.generation == seen) this.views[(key, projectId)] = origin;
        return origin;
    }

    internal void Invalidate(string key, SettingsContext context)
    {
        lock (this.gate) { ++this.generation; this.views.Remove((key, context.ProjectId)); }
    }

    internal async Task<StructuredChangeResult> ChangeAsync(string key, Guid? projectId, string itemKey, JsonElement? value, string? expectedHash, CancellationToken cancellationToken)
    {
        var context = Context(projectId);
        var expected = projectId.HasValue ? StructuredOrigin.ProjectLayer : StructuredOrigin.UserLayer;
        StructuredChangeResult result;
        // Invalidating in finally drops the cached layer even when the change throws or is
        // cancelled, so the next ReadAsync refetches whatever the store now holds.
        try
        {
            result = await this.settings.ChangeStructuredAsync(new(key, context, expected, itemKey, value, expectedHash), cancellationToken).ConfigureAwait(false);
        }
        finally { this.Invalidate(key, context); }
        // Conflicts are logged at Information and other non-accepted statuses at Warning; nothing
        // is logged when Log is unset.
        if (result.Status != StructuredChangeStatus.Accepted && this.Log is { } saveLog) await saveLog(result.Status == StructuredChangeStatus.Conflict ? ToolSourceLogLevel.Information : ToolSourceLogLevel.Warning, $"{(value is null ? "Removing" : "Saving")} item {itemKey} of setting {key} in {Level(projectId)} returned {result.Status}: {result.Message ?? "no message"}", cancellationToken).ConfigureAwait(false);
        return result;
    }

    internal static void Require(StructuredChangeResult result, string conflict)
    {
        // Conflict throws with the caller's message, Invalid with the store's message, and any
        // other non-accepted status becomes InvalidDataException.
        switch (result.Status)
        {
            case StructuredChangeStatus.Accepted: break;
            case StructuredChangeStatus.Conflict: throw new InvalidOperationException(conflict);
            case StructuredChangeStatus.Invalid: throw new InvalidOperationException(result.Message ?? "The setting change was not valid.");
            default: throw new InvalidDataException(result.Message ?? "The setting could not be saved.");
        }
    }

    internal static StructuredItem? Item(StructuredOriginView origin, string itemKey) =>
        origin.Items.FirstOrDefault(item => string.Equals(item.Key, itemKey, StringComparison.Ordinal));

    internal static SettingsContext Context(Guid? projectId) => projectId is { } id ? SettingsContext.ForProject(id) : SettingsContext.User;

    internal static string Level(Guid? projectId) => projectId is { } id ? $"project {id:D}" : "the user layer";

    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
