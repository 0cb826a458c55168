/*
 * Immutable records describing settings pages: a page holds groups, each group holds settings and
 * secret states, and each setting carries its values and origins, each value or origin optionally
 * tied to a project id. Raw values stay as JsonElement rather than typed data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Remote;

public sealed record RemoteSettingsPage(
    string PageId,
    string Name,
    string Category,
    string? ParentId,
    bool ListsPlugins,
    bool ListsConnections,
    IReadOnlyList<RemoteSettingsGroup> Groups)
{
    /// <summary>
    /// Kind has no constructor parameter and starts as null!, so it must be set in an object
    /// initializer or it reads null despite its non-nullable type.
    /// </summary>
    public string Kind { get; init; } = null!;
}

public sealed record RemoteSettingsGroup(
    string OwnerId,
    string Heading,
    IReadOnlyList<RemoteSetting> Settings,
    IReadOnlyList<RemoteSecretState> Secrets);

public sealed record RemoteSetting(
    string SettingKey,
    string Name,
    string Type,
    string Scope,
    IReadOnlyList<RemoteSettingValue> Values,
    IReadOnlyList<RemoteOrigin> Origins)
{
    public string Description { get; init; } = string.Empty;
    public JsonElement? Constraints { get; init; }
    public string? Unit { get; init; }
    /// <summary>
    /// Editor falls back to "String" when not set.
    /// </summary>
    public string Editor { get; init; } = "String";
    public IReadOnlyList<RemoteSettingChoice>? Choices { get; init; }
}

public sealed record RemoteSettingValue(Guid? ProjectId, JsonElement Value);

public sealed record RemoteOrigin(
    Guid? ProjectId,
    string Kind,
    string SourceId,
    string Name,
    bool Writable,
    IReadOnlyList<RemoteOriginItem> Items);
