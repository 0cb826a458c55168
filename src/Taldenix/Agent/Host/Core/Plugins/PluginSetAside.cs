/*
 * Copies an unusable plugin setting item into the user setting "plugins.set-aside" with a
 * timestamp and reason, then removes the original. Failures are logged instead of thrown, and the
 * returned value records whether a copy was kept. The file also picks out plugin surfaces whose
 * startup attachments target the settings page and turns them into page entries ordered by id.
 */
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Sdk;
using System.Collections.Immutable;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>A plugin setting item this host could not use, that was set aside rather than lost or kept to retry.</summary>
public sealed record PluginSetAsideValue(string Source, string Reason, string? Kept)
{
    /// <inheritdoc />
    public override string ToString() =>
        $"The saved {Source} could not be used and was set aside: {Reason}" +
        (Kept is null ? " It was left where it is." : $" It is kept in {Kept}.");
}

internal static class PluginSetAside
{
    /// <summary>
    /// Caller cancellation through cancellationToken propagates. Any other failure is logged, and
    /// the returned value then has a null Kept.
    /// </summary>
    internal static async Task<PluginSetAsideValue> MoveAsync(
        CoreSettings settings,
        string settingKey,
        string itemKey,
        JsonElement value,
        string? expectedHash,
        string reason,
        Serilog.ILogger logger,
        CancellationToken cancellationToken)
    {
        // Stays null unless the copy succeeds, so any earlier failure reports the item as left
        // where it is.
        string? kept = null;
        try
        {
            // Example: setting "plugins.feeds" with item "abc" is stored under
            // "plugins.feeds/abc".
            string key = settingKey + "/" + itemKey;
            var record = new System.Text.Json.Nodes.JsonObject
            {
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["reason"] = reason,
                ["value"] = System.Text.Json.Nodes.JsonNode.Parse(value.GetRawText()),
            };
            var item = JsonSerializer.SerializeToElement(record);
            var saved = await settings.ReadUserItemsAsync("plugins.set-aside", cancellationToken).ConfigureAwait(false);
            // The hash of an earlier set-aside copy under the same key, or null when there is
            // none. It becomes the expected hash for the copy below.
            var existing = saved.FirstOrDefault(
                    candidate => string.Equals(candidate.Key, key, StringComparison.Ordinal))
                ?.Hash;
            var copied = await settings.ChangeUserItemAsync("plugins.set-aside", key, item, existing, cancellationToken).ConfigureAwait(false);
            if (copied.Status != StructuredChangeStatus.Changed)
            {
                logger.Error(
                    "The saved {SettingKey} item {ItemKey} could not be copied into setting {SetAsideKey} ({Status}): {Message}",
                    settingKey, itemKey, "plugins.set-aside", copied.Status, copied.Message);
            }
            else
            {
                kept = "the plugins.set-aside setting";
                // The original is removed only after the copy succeeded, guarded by expectedHash.
                // If removal fails, the item exists in both places and the failure is only logged.
                var alsoRemoved = await settings
                    .ChangeUserItemAsync(settingKey, itemKey, null, expectedHash, cancellationToken)
                    .ConfigureAwait(false);
                if (alsoRemoved.Status != StructuredChangeStatus.Changed)
                {
                    logger.Error(
                        "The saved {SettingKey} item {ItemKey} was copied into setting {SetAsideKey} but could not be removed ({Status}): {Message}",
                        settingKey, itemKey, "plugins.set-aside", alsoRemoved.Status, alsoRemoved.Message);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Reached for any exception except a cancellation the caller requested, including one
            // thrown after the copy already succeeded.
            logger.Error(ex, "The saved {SettingKey} item {ItemKey} could not be set aside", settingKey, itemKey);
        }

        var result = new PluginSetAsideValue($"{settingKey} item '{itemKey}'", reason, kept);
        // Logged as an error in every case, whether or not the item was moved.
        logger.Error("{SetAside}", result.ToString());
        return result;
    }
}

/// <summary>
/// A plugin surface shown as a page in the settings view, named by plugin id and surface id.
/// </summary>
public sealed record PluginSettingsPageSurface(string PluginId, string SurfaceId, string DisplayName)
{
    public const string TargetName = "settings-page";
    public const string TabPrefix = "page:";

    public string Tag => TagFor(PluginId, SurfaceId);

    /// <summary>
    /// Example: plugin "p" with surface "s" gives Tag "p/s" and TabValue "page:p/s".
    /// </summary>
    public string TabValue => TabPrefix + Tag;

    public static string TagFor(string pluginId, string surfaceId)
    {
        return $"{pluginId}/{surfaceId}";
    }

    public static bool Targets(PluginStartupAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        // False when the attachment has no target or its target has another name.
        return attachment.Target is { } target && target.Name == TargetName;
    }

    public static ImmutableArray<PluginSettingsPageSurface> From(string pluginId, IEnumerable<PluginSurfaceDeclaration> surfaces)
    {
        ArgumentNullException.ThrowIfNull(surfaces);
        // Keeps surfaces with at least one settings-page attachment and orders them by ordinal id,
        // so page order does not depend on declaration order.
        return surfaces
            .Where(surface => surface.StartupAttachments.Any(Targets))
            .OrderBy(static surface => surface.Id, StringComparer.Ordinal)
            .Select(surface => new PluginSettingsPageSurface(pluginId, surface.Id, surface.DisplayName))
            .ToImmutableArray();
    }
}
