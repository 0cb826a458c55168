/*
 * Exposes agent tools that read and change configuration on a remote client over a RemoteLink.
 * Each handler checks its own input fields first, then calls RemoteAdmin.RequestAsync. That call
 * resolves the "destination" field, sends a typed request with a body and checks the reply against
 * an expected type. Relay failures come back as an error result rather than an exception, and each
 * handler returns either that error or a small JSON result. Reading a connection takes two
 * requests in order: open a draft, then close it by its id.
 */
using System.Text.Json;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Remote;

internal static class RemoteAdmin
{
    /// <summary>
    /// On success the tuple holds the reply and a null Problem. On failure Message is null and
    /// Problem holds the error. Only the four exception types caught below are turned into results;
    /// any other exception reaches the caller.
    /// </summary>
    internal static async Task<(RemoteMessage? Message, AgentToolResult? Problem)> RequestAsync(
        RemoteLink link,
        JsonElement input,
        string type,
        object body,
        string expected,
        CancellationToken cancellationToken)
    {
        var (destination, problem) = RemoteTools.Resolve(link, RemoteTools.Text(input, "destination"));
        // When Resolve gives no destination, its problem text is used as the error.
        if (destination is null) return (null, AgentToolResult.Error(problem!));

        try
        {
            var answer = await link.RequestAsync(destination.ClientId, type, body, cancellationToken).ConfigureAwait(false);
            return (answer.Expect(expected), null);
        }
        catch (Exception ex) when (ex is RemoteErrorException or RemoteUnavailableException or TimeoutException
                                       or OAuthBroker.Client.RelayFrameTooLargeException)
        {
            // A timeout names the destination that stayed silent. A RemoteErrorException supplies
            // its Shown text, and the other caught types use their own message.
            var reason = ex switch
            {
                TimeoutException => destination.Name + " did not answer.",
                RemoteErrorException error => error.Shown,
                _ => ex.Message,
            };
            return (null, AgentToolResult.Error(reason));
        }
    }

    /// <summary>
    /// A missing, undefined or JSON null property all give null. Clone keeps the value valid after
    /// the input's document is gone.
    /// </summary>
    internal static JsonElement? Json(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
            ? value.Clone() : null;

    /// <summary>
    /// Only a JSON string counts. A number or boolean gives null rather than an error.
    /// </summary>
    internal static string? OptionalText(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

internal sealed class RemoteConfigReadTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var (answer, problem) = await RemoteAdmin.RequestAsync(link, input, "config.read",
            RemoteEmpty.Value, "config", cancellationToken).ConfigureAwait(false);
        // Answer is non-null whenever problem is null, so the raw reply body is returned as text.
        return problem ?? AgentToolResult.Ok(answer!.Body.GetRawText());
    }
}

internal sealed class RemotePluginSetTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var id = RemoteTools.Text(input, "remotePluginId");
        if (id.Length == 0)
            return AgentToolResult.Error("remotePluginId must be a plugin id from remote_config_read.");
        // Only a JSON boolean is accepted, so the string "true" is rejected before anything is
        // sent.
        if (!input.TryGetProperty("enabled", out var enabled)
            || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return AgentToolResult.Error("enabled must be true or false.");

        var (_, problem) = await RemoteAdmin.RequestAsync(link, input, "plugin.set",
            new RemotePluginSet(id, enabled.GetBoolean()), "ok", cancellationToken).ConfigureAwait(false);
        return problem ?? RemoteTools.Json(new { status = "ok" });
    }
}

internal sealed class RemoteSettingSetTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var owner = RemoteTools.Text(input, "settingOwner");
        var key = RemoteTools.Text(input, "settingKey");
        if (owner.Length == 0 || key.Length == 0)
            return AgentToolResult.Error("settingOwner and settingKey must name a setting from remote_config_read.");
        // Here settingValue is required, but it may be any JSON kind except null.
        if (RemoteAdmin.Json(input, "settingValue") is not { } value)
            return AgentToolResult.Error("settingValue must be JSON of the setting's type.");

        var (_, problem) = await RemoteAdmin.RequestAsync(link, input, "setting.set",
            new RemoteSettingSet(owner, RemoteTools.Id(input, "projectId"), key, value),
            "ok", cancellationToken).ConfigureAwait(false);
        return problem ?? RemoteTools.Json(new { status = "ok" });
    }
}

internal sealed class RemoteSettingItemSetTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var owner = RemoteTools.Text(input, "settingOwner");
        var key = RemoteTools.Text(input, "settingKey");
        var itemKey = RemoteTools.Text(input, "settingItemKey");
        var origin = RemoteTools.Text(input, "settingOrigin");
        if (owner.Length == 0 || key.Length == 0 || itemKey.Length == 0 || origin.Length == 0)
            return AgentToolResult.Error("settingOwner, settingKey, settingOrigin and settingItemKey " +
                                         "must name an item from remote_config_read.");
        // Origin is split at its first colon only. "user:main" sends "user" and "main", "a:b:c"
        // sends "a" and "b:c", and "user" with no colon sends "user" and null.
        var split = origin.IndexOf(':', StringComparison.Ordinal);
        // SettingValue and settingHash are optional here and go out as null when absent.
        var (answer, problem) = await RemoteAdmin.RequestAsync(link, input, "setting.item.set",
            new RemoteSettingItemSet(owner, RemoteTools.Id(input, "projectId"), key,
                split < 0 ? origin : origin[..split], split < 0 ? null : origin[(split + 1)..], itemKey,
                RemoteAdmin.Json(input, "settingValue"), RemoteAdmin.OptionalText(input, "settingHash")),
            "ok", cancellationToken).ConfigureAwait(false);
        // The result is the hash carried in the remote reply.
        return problem ?? RemoteTools.Json(new { hash = answer!.Read<RemoteSettingItemSaved>().Hash });
    }
}

internal sealed class RemoteSecretSetTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var owner = RemoteTools.Text(input, "settingOwner");
        var key = RemoteTools.Text(input, "secretKey");
        if (owner.Length == 0 || key.Length == 0)
            return AgentToolResult.Error("settingOwner and secretKey must name a secret from remote_config_read.");

        // A missing or non-string secretValue is sent as null.
        var (_, problem) = await RemoteAdmin.RequestAsync(link, input, "secret.set",
            new RemoteSecretSet(owner, key, RemoteAdmin.OptionalText(input, "secretValue")),
            "ok", cancellationToken).ConfigureAwait(false);
        return problem ?? RemoteTools.Json(new { status = "ok" });
    }
}

internal sealed class RemoteConnectionReadTool(RemoteLink link) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var (opened, problem) = await RemoteAdmin.RequestAsync(link, input, "connection.open",
            new RemoteConnectionOpen(RemoteAdmin.OptionalText(input, "remoteProviderId"),
                RemoteAdmin.OptionalText(input, "remoteConnectionId")),
            "connection.draft", cancellationToken).ConfigureAwait(false);
        // If opening fails, no draft exists, so nothing needs closing.
        if (problem is not null) return problem;

        var draft = opened!.Read<RemoteConnectionDraft>();
        // The close resolves the destination from the same input again. It uses
        // CancellationToken.None so a cancelled caller does not skip it. Its outcome is discarded,
        // so a failed close still returns the fields already read.
        await RemoteAdmin.RequestAsync(link, input, "connection.close",
            new RemoteConnectionDraftRef(draft.DraftId), "ok", CancellationToken.None).ConfigureAwait(false);
        return RemoteTools.Json(new { fields = draft.Fields, actions = draft.Actions });
    }
}
