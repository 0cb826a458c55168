using System.Collections.Immutable;
using System.Linq;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// An installed plugin's source tool declarations as its running catalog actually sees them, so the
/// reference the Plugins settings shows is the same data the agent executes against — not a copy a
/// plugin author must keep in step. Read-only reference data; nothing here alters the tool surface.
/// </summary>
public sealed record PluginToolDeclarations(
    ImmutableArray<PluginDeclaredTool> Tools,
    ImmutableDictionary<string, string> Parameters)
{
    /// <summary>A plugin that contributes no source tool declarations at all.</summary>
    public static PluginToolDeclarations None { get; } =
        new(ImmutableArray<PluginDeclaredTool>.Empty, ImmutableDictionary<string, string>.Empty);

    /// <summary>
    /// Exposes the mapping the host loaded, so its validation (identifier shape, reserved names, and
    /// duplicate detection across the declaration and its inline-code tools) is what any consumer sees.
    /// </summary>
    public static PluginToolDeclarations From(PluginManifest manifest)
    {
        // A null manifest throws here, before any tool is read.
        ArgumentNullException.ThrowIfNull(manifest);

        // An empty manifest gives empty Tools, matching None.
        List<PluginDeclaredTool> tools = new();
        // Each manifest tool keeps its description and the top-level parameter names from its
        // input schema, with InCode false.
        tools.AddRange(manifest.Tools.Select(tool => new PluginDeclaredTool(
            tool.Id,
            tool.Description,
            ToolDeclarationRules.ParameterNames(tool.InputSchema),
            InCode: false)));
        // Sources with RuntimeTools set are skipped, because their tool ids are only known once
        // the code runs. A source with no listed tools adds nothing.
        tools.AddRange(manifest.ToolSources
            .Where(source => !source.RuntimeTools)
            .SelectMany(source => source.Tools)
            .Select(id => new PluginDeclaredTool(id, string.Empty, ImmutableArray<string>.Empty, InCode: true)));

        // Manifest-declared tools come first, then inline-code tools, so consumers see
        // declarations in that order. Parameters are passed through as the manifest holds them.
        return new(tools.ToArray().ToImmutableArray(), manifest.Parameters);
    }
}

/// <summary>One source tool a plugin contributes.</summary>
/// <param name="ToolId">The prefixed tool identifier.</param>
/// <param name="Description">The declaration's description (empty for an inline tool source).</param>
/// <param name="ParameterNames">The declaration's top-level input-schema properties.</param>
/// <param name="InCode">
/// True when the installed code supplied the tool through an <c>ExtensionToolSource</c>; false when
/// the plugin's manifest declares it (which the code may also serve). Mirrors the file contract's
/// "declared vs served by its code" split, computed once and shared by every consumer.
/// </param>
public sealed record PluginDeclaredTool(
    string ToolId,
    string Description,
    ImmutableArray<string> ParameterNames,
    bool InCode);
