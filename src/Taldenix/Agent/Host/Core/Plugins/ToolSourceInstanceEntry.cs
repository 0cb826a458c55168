/*
 * Immutable records describing a tool source instance: its key, scope, state, diagnostic, tools,
 * actions and display name, plus two init-only extras.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

public sealed record ToolSourceToolEntry(string Id, string Description);

public sealed record ToolSourceInstanceEntry(string SourceKey, ToolSourceScope Scope, ToolSourceState State,
    bool Direct, string? Diagnostic, ImmutableArray<ToolSourceToolEntry> Tools,
    ImmutableArray<ToolSourceAction> Actions, string? DisplayName) {
    /// <summary>
    /// Set only through object initializers or with-expressions; otherwise these stay at their
    /// defaults.
    /// </summary>
    public string? ControlKey { get; init; }
    public ToolSourceStatus Status { get; init; }
}
