using System.Collections.Generic;

namespace Taldenix.Agent.Plugin;

/// <summary>
/// Base of all target queries; it declares no members of its own.
/// </summary>
public abstract record UiTargetQuery;

/// <summary>
/// Selects UI targets by their semantic identity.
/// </summary>
/// <param name="Name">The optional target name.</param>
/// <param name="Tags">The target tags.</param>
public sealed record SemanticTargets(
    string? Name,
    IReadOnlyList<string> Tags) : UiTargetQuery;
