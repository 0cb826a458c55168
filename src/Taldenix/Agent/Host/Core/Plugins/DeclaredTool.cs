using System.Collections.Immutable;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// One callable tool declared by a plugin.
/// </summary>
/// <param name="Listed"><c>False</c> for tools that stay reachable but are never listed.</param>
internal sealed record DeclaredTool(
    string PluginId,
    string ToolId,
    string Description,
    ImmutableArray<string> ParameterNames,
    IReadOnlyDictionary<string, string> PluginParameters,
    bool Listed,
    bool RuntimeTool)
{
    /// <summary>
    /// Execution scope of the tool. Two tools share a run when either has no scope or both
    /// scopes are equal. <c>null</c> when the tool binds no scope.
    /// </summary>
    internal string? Scope { get; init; }

    /// <summary>
    /// Null on either side matches anything, so two unscoped tools, or an unscoped tool and one
    /// scoped to "a", share a run. "a" and "A" do not, because the comparison is ordinal.
    /// </summary>
    internal bool SharesRunWith(DeclaredTool other)
        => Scope is null || other.Scope is null
            || string.Equals(Scope, other.Scope, StringComparison.Ordinal);
}

/// <summary>Which tool declarations were kept, and the warnings raised while checking them.</summary>
internal sealed record ToolDeclarationOutcome(ImmutableArray<bool> Kept, ImmutableArray<ToolWarning> Warnings);

/// <summary>
/// A warning about a single declaration, tied to its plugin and tool ids. Kind sorts it and Message
/// carries the wording.
/// </summary>
public sealed record ToolWarning(string PluginId, string ToolId, ToolWarningKind Kind, string Message);
