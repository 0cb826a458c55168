/*
 * Describes structured settings as plain records. A view lists each origin (a user layer, a
 * project layer, or another kind with an optional source id) with its file path, writability,
 * items and any problem. A change names a target origin and item key and carries an expected hash
 * alongside the hash that each item reports. The result carries a status, an optional message and
 * a hash.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Taldenix.Agent.Sdk;

public sealed record StructuredOrigin(StructuredOriginKind Kind, string? SourceId = null)
{
    /// <summary>
    /// Because origins are records, this shared instance compares equal to any newly built
    /// user-layer origin with a null SourceId.
    /// </summary>
    public static StructuredOrigin UserLayer { get; } = new(StructuredOriginKind.UserLayer);

    public static StructuredOrigin ProjectLayer { get; } = new(StructuredOriginKind.ProjectLayer);
}

public sealed record StructuredItem(string Key, JsonElement Value, string Hash, string? Problem);

public sealed record StructuredOriginView(
    StructuredOrigin Origin,
    string DisplayName,
    string? FilePath,
    bool Writable,
    IReadOnlyList<StructuredItem> Items,
    string? Problem);

public sealed record StructuredSettingView(
    string Key,
    SettingsContext Context,
    IReadOnlyList<StructuredOriginView> Origins);

public sealed record StructuredChange(
    string Key,
    SettingsContext Context,
    StructuredOrigin Target,
    string ItemKey,
    JsonElement? Value,
    string? ExpectedHash);

public sealed record StructuredChangeResult(
    StructuredChangeStatus Status,
    string? Message,
    string? Hash);
