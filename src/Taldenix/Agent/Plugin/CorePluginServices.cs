using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

/// <summary>The administrative projection for one owner's settings. Secret values never appear.</summary>
public sealed record AdminSettingsGroup(
    string OwnerId,
    string Heading,
    IReadOnlyList<AdminSetting> Settings,
    IReadOnlyList<AdminSecret> Secrets);

/// <summary>
/// One setting as seen by the admin screen: its definition, the values held per project, and the
/// structured origins that supply it.
/// </summary>
public sealed record AdminSetting(
    SettingDefinition Definition,
    IReadOnlyList<AdminSettingValue> Values,
    IReadOnlyList<AdminStructuredOrigin> Origins);

/// <summary>
/// A null ProjectId marks a value that is not tied to a single project.
/// </summary>
public sealed record AdminSettingValue(Guid? ProjectId, JsonElement Value);

/// <summary>
/// Writable tells whether this origin's items may be edited from the admin screen.
/// </summary>
public sealed record AdminStructuredOrigin(
    Guid? ProjectId,
    string Kind,
    string SourceId,
    string? Name,
    bool Writable,
    IReadOnlyList<AdminStructuredItem> Items);

public sealed record AdminStructuredItem(string ItemKey, JsonElement Value, string Hash);

/// <summary>Whether a secret has a value; the value itself is never carried.</summary>
public sealed record AdminSecret(string SecretKey, string Name, bool IsSet);
