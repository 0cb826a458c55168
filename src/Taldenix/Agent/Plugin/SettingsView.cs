using Taldenix.Agent.Sdk;
using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Display state for one connection form field; Rows holds nested list rows, each row itself a list
/// of fields, so a field can contain further fields.
/// </summary>
public sealed record ConnectionFieldView(
        string Name,
        string Label,
        ConnectionFieldKind Kind,
        bool Required,
        IReadOnlyList<string> Choices,
        string Value,
        IReadOnlyList<IReadOnlyList<ConnectionFieldView>> Rows);

/// <summary>One cell of an object-list row.</summary>
public sealed record ConnectionFieldValue(
        string Name,
        string Value,
        string SecretEdit,
        IReadOnlyList<IReadOnlyList<ConnectionFieldValue>> Rows);

/// <summary>
/// One connection-panel action button.
/// </summary>
public sealed record ConnectionActionView(string ActionId, string Label);

/// <summary>
/// UserFile marks a theme that comes from a user file rather than a built-in one.
/// </summary>
public sealed record ThemeChoice(string Key, string DisplayName, bool UserFile);

public sealed record ThemeChoices(string CurrentKey, IReadOnlyList<ThemeChoice> Themes);

/// <summary>
/// Error is null when the theme change succeeded.
/// </summary>
public sealed record ThemeChange(ThemeChoice Theme, string? Error);

/// <summary>
/// One candidate embedding engine for the picker, and whether it is the current pick.
/// </summary>
public sealed record EmbeddingEngineChoice(string ConnectionId, string DisplayName, bool Chosen);

/// <summary>One rule of the Blocked actions panel.</summary>
public sealed record BlockedActionRule(string Effect, string Match);
