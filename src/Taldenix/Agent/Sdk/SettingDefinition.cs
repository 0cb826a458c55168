using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>One declared setting.</summary>
/// <param name="Key">Unique within the plugin (e.g. "max_results").</param>
/// <param name="Type">The declared value type.</param>
/// <param name="Scope">Scope of the setting's value.</param>
/// <param name="DefaultValue">The default value.</param>
/// <param name="DisplayName">Operator-facing name.</param>
/// <param name="ShortDescription">One-line description.</param>
/// <param name="Constraints">Type-specific constraints; null when there are none.</param>
public sealed record SettingDefinition(
    string Key,
    SettingValueType Type,
    SettingScope Scope,
    JsonElement DefaultValue,
    string DisplayName,
    string ShortDescription,
    SettingConstraints? Constraints = null)
{
    /// <summary>True if the setting can widen access.</summary>
    public bool WidensAccess { get; init; }

    /// <summary>Path references declared in the setting's value.</summary>
    public IReadOnlyList<SettingSourceDeclaration> Sources { get; init; } = [];

    /// <summary>Display unit, if any.</summary>
    public SettingUnit? Unit { get; init; }

    /// <summary>UI grouping within the plugin's settings page; null when ungrouped.</summary>
    public string? Group { get; init; }

    /// <summary>The setting is shown only while the named key holds one of the given values; null = always visible.</summary>
    public SettingVisibility? VisibleWhen { get; init; }
}

/// <summary>Shows its host only while <see cref="Key"/> holds one of <see cref="Values"/>.</summary>
public sealed record SettingVisibility(string Key, IReadOnlyList<string> Values);

/// <summary>One path reference in a setting value.</summary>
/// <param name="Id">Identifier of the source.</param>
/// <param name="Level">Classification of the source.</param>
/// <param name="Path">Absolute path, or a path starting with <see cref="UserAnchor"/> or <see cref="ProjectAnchor"/>.</param>
/// <param name="Pointer">JSON pointer to the path string within the value.</param>
/// <param name="DisplayName">UI label for the source.</param>
/// <param name="ItemSchema">Schema validating map-wildcard entries. Null = no per-item schema.</param>
/// <param name="KeyPattern">Pattern for the map key itself; null = none.</param>
public sealed record SettingSourceDeclaration(
    string Id,
    SettingSourceLevel Level,
    string Path,
    string Pointer,
    string DisplayName,
    JsonElement? ItemSchema = null,
    string? KeyPattern = null)
{
    /// <summary>Anchor for user-global sources.</summary>
    public const string UserAnchor = "~/";

    /// <summary>Anchor for sources inside the project.</summary>
    public const string ProjectAnchor = "<project>/";
}

/// <summary>Constraint family for a declared setting value, serialized as an internally-tagged object:
/// <c>{"kind": "integer", ...fields}</c>.</summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(IntegerConstraints), "integer")]
[JsonDerivedType(typeof(NumberConstraints), "number")]
[JsonDerivedType(typeof(StringConstraints), "string")]
[JsonDerivedType(typeof(ListConstraints), "list")]
[JsonDerivedType(typeof(ChoiceConstraints), "choice")]
[JsonDerivedType(typeof(StructuredConstraints), "structured")]
public abstract record SettingConstraints;

/// <summary>Integer constraints: optional minimum, maximum and step.</summary>
public sealed record IntegerConstraints(
    long? Minimum = null,
    long? Maximum = null,
    long? Step = null) : SettingConstraints;
