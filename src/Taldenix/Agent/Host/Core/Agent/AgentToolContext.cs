using System;
using System.Collections.Generic;
using System.Linq;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// Immutable per-execution working context passed to every tool.
///
/// <paramref name="Mode"/> is the agent's permission mode. It defaults
/// to <see cref="PermissionMode.Default"/>.
///
/// <paramref name="ReadableExtras"/> carries absolute file paths
/// approved for reads outside the workspace/additional directories.
/// Empty by default.
/// </summary>
public sealed record AgentToolContext(
    string WorkingDirectory,
    IReadOnlyList<string> Directories,
    PermissionMode Mode = PermissionMode.Default,
    IReadOnlyList<string>? ReadableExtras = null,
    // The conversation's owner, if any.
    ConversationOwner? Owner = null,
    IReadOnlyList<string>? WritableExtras = null,
    // Roots writable in any mode.
    IReadOnlyList<string>? WritableInAnyMode = null)
{
    /// <summary>
    /// The conversation's command source, if any.
    /// </summary>
    public ConversationCommandSource? Source { get; init; }

    /// <summary>
    /// Absolute data directory. Null where none is available.
    /// </summary>
    public string? DataStore { get; init; }

    /// <summary>Per-conversation tool results. May be null.</summary>
    public IConversationToolResults? ToolResults { get; init; }

    /// <summary>Dispatchable tools available to this execution. Empty by default.</summary>
    public IReadOnlyList<AvailableAgentTool> AvailableTools { get; init; } = [];

    /// <summary>Grouped tool help. Empty by default.</summary>
    public IReadOnlyList<ToolGroupHelp> ToolHelp { get; init; } = [];

    /// <summary>Directories whose roots are exposed read-only. Empty by default.</summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = [];

    /// <summary>
    /// The working directory always comes first and is the only root marked as the working one;
    /// duplicates are dropped by exact string comparison.
    /// </summary>
    public IReadOnlyList<FileRoot> Roots =>
        [.. Directories.Prepend(WorkingDirectory).Distinct(StringComparer.Ordinal)
            .Select(path => new FileRoot(path, path == WorkingDirectory)
            {
                ReadOnly = ReadDirectories.Any(read => ToolPaths.Real(read) == ToolPaths.Real(path))
            })];
}
