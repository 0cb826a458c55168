/*
 * Holds the tool-name constants and shared helpers for tools that address another Harness over a
 * RemoteLink, plus the tool that approves a device sign-in. Resolve picks a connected Harness by
 * id or unique name, TryProjectsAsync asks it for its projects, and UploadAttachedAsync streams a
 * local file to it. Text and Id read string fields from tool input leniently, and Json serializes
 * results with RemoteJson.Options. RemoteSignInApproveTool passes a code to the account and
 * returns the approving email.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.OAuthBroker.Client;

namespace Taldenix.Agent.Plugins.Remote;

// Tool names and helpers for asking a paired Harness over the relay connection.
internal static class RemoteTools
{
    internal const string Destinations = "remote_destinations";
    internal const string TaskStart = "remote_task_start";
    internal const string TaskRead = "remote_task_read";
    internal const string TaskAnswer = "remote_task_answer";
    internal const string ConfigRead = "remote_config_read";
    internal const string PluginSet = "remote_plugin_set";
    internal const string SettingSet = "remote_setting_set";
    internal const string SettingItemSet = "remote_setting_item_set";
    internal const string SecretSet = "remote_secret_set";
    internal const string ConnectionRead = "remote_connection_read";
    internal const string ConnectionSave = "remote_connection_save";
    internal const string ConnectionRemove = "remote_connection_remove";
    internal const string HostUpdate = "remote_host_update";
    internal const string HostPush = "remote_host_push";
    internal const string HostStatus = "remote_host_status";
    internal const string SignInApprove = "remote_signin_approve";

    // The id, or the display name when exactly one connected Harness uses it; several Harnesses can
    // share a name, and then none of them is guessed.
    internal static (RelayClientInfo? Harness, string? Problem) Resolve(RemoteLink link, string destination)
    {
        var destinations = link.Destinations;
        // An id match wins, so a destination equal to one client's id selects it even if another
        // Harness carries that string as its name.
        if (destinations.FirstOrDefault(client => client.ClientId == destination) is { } byId)
            return (byId, null);
        // Names are compared exactly, so the case must match too.
        var named = destinations.Where(client => client.Name == destination).ToArray();
        // For example, two Harnesses named build give "2 connected Harnesses are named build; name
        // one by its clientId: " followed by both ids.
        return named.Length switch
        {
            0 => (null, $"No connected Harness has the id or name {destination}."),
            1 => (named[0], null),
            _ => (null, $"{named.Length} connected Harnesses are named {destination}; " +
                "name one by its clientId: " + string.Join(", ", named.Select(client => client.ClientId)) + "."),
        };
    }

    // Another Harness's projects, or null when it cannot be asked.
    internal static async Task<IReadOnlyList<RemoteProject>?> TryProjectsAsync(
        RemoteLink link, RelayClientInfo destination, CancellationToken cancellationToken)
    {
        try
        {
            var message = await link.RequestAsync(destination.ClientId, "projects.list",
                RemoteEmpty.Value, cancellationToken).ConfigureAwait(false);
            // The reply is checked with Expect("projects") before it is read.
            return message.Expect("projects").Read<RemoteProjects>().Projects;
        }
        catch (Exception failure) when (failure is RemoteUnavailableException or TimeoutException or RemoteErrorException)
        {
            // A failure of the three caught types gives null, and exceptions of other types
            // propagate.
            return null;
        }
    }

    internal static AgentToolResult Json(object value) =>
        AgentToolResult.Ok(JsonSerializer.Serialize(value, RemoteJson.Options));

    /// <summary>
    /// A missing or non-string property gives an empty string, so {"signInCode": 1234} reads as "".
    /// </summary>
    internal static string Text(JsonElement input, string name) =>
        input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : string.Empty;

    /// <summary>
    /// This gives null when the property is missing, not a string, or not a parsable Guid.
    /// </summary>
    internal static Guid? Id(JsonElement input, string name) =>
        input.TryGetProperty(name, out var raw) && raw.ValueKind == JsonValueKind.String
            && Guid.TryParse(raw.GetString(), out var id) ? id : null;

    // The attached file, read from the origin session's scope, or the application's when that is missing
    // or refuses access, and sent under its file name. Anything that is not a file is refused.
    internal static async Task<Guid> UploadAttachedAsync(
        RemoteLink link, IFileAccess files, RelayClientInfo destination, Guid origin, string path,
        CancellationToken cancellationToken)
    {
        // The session's scope is used when ForSessionAsync returns one, and the application's
        // scope otherwise.
        var scope = await files.ForSessionAsync(origin, cancellationToken).ConfigureAwait(false)
            ?? await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
        FileEntry entry;
        try
        {
            entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            // After an access refusal the lookup is retried once in the application scope, and a
            // second failure propagates.
            scope = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
            entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);
        }
        // Only a File entry with a known Size passes; a directory or an entry without a size
        // throws KeyNotFoundException carrying the path.
        if (entry is not { Kind: FileEntryKind.File, Size: { } length })
            throw new KeyNotFoundException(path + " is not a file.");
        // The stream stays open until SendFileAsync finishes and is disposed when the method
        // returns.
        await using var content = await scope.OpenReadAsync(path, cancellationToken).ConfigureAwait(false);
        // Each upload request goes to the destination's client id, only the file name part of the
        // path is sent, and the Guid from SendFileAsync is returned.
        return await RemoteUpload.SendFileAsync(
            new RemoteUpload.Request((type, body, token) => link.RequestAsync(destination.ClientId, type, body, token)),
            Path.GetFileName(path), content, length, cancellationToken).ConfigureAwait(false);
    }
}

// Approves another Harness's device sign-in code with this Harness's account.
internal sealed class RemoteSignInApproveTool(ITaldenixAccount account) : IAgentToolHandler
{
    public async ValueTask<AgentToolResult> ExecuteAsync(
        JsonElement input, AgentToolExecutionContext context, CancellationToken cancellationToken)
    {
        var code = RemoteTools.Text(input, "signInCode");
        // Empty or whitespace-only codes are rejected before the account is called.
        if (string.IsNullOrWhiteSpace(code))
            return AgentToolResult.Error("signInCode must be the code the other Harness printed.");
        try
        {
            // On success the result is JSON with one email property holding the value returned by
            // ApproveDeviceSignInAsync.
            return RemoteTools.Json(new { email = await account.ApproveDeviceSignInAsync(code, cancellationToken).ConfigureAwait(false) });
        }
        catch (KeyNotFoundException missing)
        {
            return AgentToolResult.Error(missing.Message);
        }
        catch (OAuthSignInRequiredException needed)
        {
            return AgentToolResult.Error(needed.Message);
        }
    }
}
