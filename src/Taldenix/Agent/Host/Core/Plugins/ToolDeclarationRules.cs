/*
 * Decides which declared tools a host may offer and explains each refusal, and extracts the
 * parameter names a tool's JSON schema can carry. Check walks the offered list in order: a tool is
 * refused for a reserved name, a missing manifest listing, an undescribed parameter, a parameter
 * description that differs from an earlier accepted tool's, or a name already claimed by an
 * earlier accepted tool it shares a run with. Only accepted tools enter the claimed list and the
 * parameter index, so earlier tools win every conflict. ParameterNames supplies those checks with
 * names found by walking properties, items, oneOf and anyOf.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// The duplicate and advisory rules for offered tools, shared by the live
/// loader and the standalone checker so they report the same findings.
/// </summary>
internal static class ToolDeclarationRules
{
    /// <summary>
    /// A length is advisory everywhere: the checker does not fail on it and
    /// the host does not refuse it.
    /// </summary>
    internal const int DescriptionCharacterTarget = 150;

    /// <summary>Names the host keeps; declaring one warns the manifest's owner.</summary>
    internal static readonly ImmutableHashSet<string> ReservedNames = ImmutableHashSet.Create(
        StringComparer.Ordinal,
        "core_upgrade",
        "tool_output",
        "workflow_help");

    internal static ToolDeclarationOutcome Check(
        IReadOnlyList<DeclaredTool> offered,
        IReadOnlySet<string> reservedNames)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(reservedNames);

        // Indexed like offered, so a caller matches each flag to the tool at the same position.
        var allowed = new bool[offered.Count];
        var warnings = ImmutableArray.CreateBuilder<ToolWarning>();
        var claimed = new List<DeclaredTool>();
        var parameters = new Dictionary<string, (string Plugin, string Description)>(
            StringComparer.Ordinal);

        for (var index = 0; index < offered.Count; index++)
        {
            var tool = offered[index];
            var local = new List<ToolWarning>();
            // A reserved name yields only this warning; the listing, description and duplicate
            // checks below are skipped for that tool.
            if (reservedNames.Contains(tool.ToolId))
            {
                local.Add(Warn(tool, ToolWarningKind.ReservedName,
                    $"Taldenix's built-in {tool.ToolId} has that name."));
            }
            else if (!tool.RuntimeTool && !tool.Listed)
            {
                // A declared tool missing from the manifest list is the
                // inconsistency the listing defends against: it is reported
                // and not offered.
                local.Add(new ToolWarning(tool.PluginId, tool.ToolId, ToolWarningKind.NotListed,
                    $"Tool {tool.ToolId} is not listed in the plugin's manifest, so it is not offered."));
            }
            else
            {
                // Tools supplied by the run skip the description checks but still take part in the
                // duplicate-name check below.
                if (!tool.RuntimeTool)
                {
                    if (tool.Description.Length > DescriptionCharacterTarget)
                    {
                        local.Add(Advise(tool, ToolWarningKind.DescriptionTooLong,
                            $"its description is {tool.Description.Length} characters"));
                    }
                    foreach (var parameter in tool.ParameterNames)
                    {
                        if (!tool.PluginParameters.TryGetValue(parameter, out var description))
                        {
                            local.Add(Warn(tool, ToolWarningKind.ParameterUndescribed,
                                $"its parameter {parameter} has no description in the manifest."));
                            continue;
                        }
                        if (description.Length > DescriptionCharacterTarget)
                        {
                            local.Add(Advise(tool, ToolWarningKind.ParameterTooLong,
                                $"the description of {parameter} is {description.Length} characters"));
                        }
                        // The index holds accepted tools only, the first describer winning: if an
                        // accepted tool described path as "File path" and a later one says "Path
                        // to file", the later tool is refused, while identical text passes.
                        if (parameters.TryGetValue(parameter, out var other)
                            && !string.Equals(other.Description, description, StringComparison.Ordinal))
                        {
                            // A clash shadows the later description rather
                            // than choosing between them.
                            local.Add(Warn(tool, ToolWarningKind.ParameterClash,
                                $"{other.Plugin} describes the parameter {parameter} differently."));
                        }
                    }
                }
                // A refused tool never enters claimed, so a later tool with its name is compared
                // only against accepted ones.
                var earlier = claimed.FirstOrDefault(other =>
                    string.Equals(other.ToolId, tool.ToolId, StringComparison.Ordinal)
                    && other.SharesRunWith(tool));
                if (earlier is not null)
                {
                    local.Add(Warn(tool, ToolWarningKind.DuplicateName,
                        $"{earlier.PluginId} already offers a tool with that name."));
                }
            }
            warnings.AddRange(local);
            // Only the two length advisories leave a tool offered; any other warning in local
            // refuses it, though all its warnings are still reported.
            if (!local.Exists(warning => PreventsOffering(warning.Kind)))
            {
                allowed[index] = true;
                claimed.Add(tool);
                if (!tool.RuntimeTool)
                {
                    // Run-provided definitions carry their own descriptions,
                    // so the clash index leaves them alone.
                    foreach (var parameter in tool.ParameterNames)
                    {
                        // The indexer cannot miss: a parameter without a description would have
                        // produced ParameterUndescribed and kept the tool out of this branch.
                        parameters.TryAdd(
                            parameter,
                            (tool.PluginId, tool.PluginParameters[parameter]));
                    }
                }
            }
        }
        // ToArray copies the flags and AsImmutableArray wraps that copy without copying again.
        return new ToolDeclarationOutcome(ImmutableCollectionsMarshal.AsImmutableArray(allowed.ToArray()), warnings.ToImmutable());
    }

    /// <summary>
    /// Every property name an argument object may carry: top-level names and
    /// the names nested inside object- and array-valued properties, so an
    /// argument inside an object the schema merely describes is not mistaken
    /// for an undescribed parameter.
    /// </summary>
    internal static ImmutableArray<string> ParameterNames(JsonElement schema)
    {
        // The sorted set drops repeats and orders names ordinally; a schema with properties a and
        // c, where a holds an object with property b, gives [a, b, c].
        var names = new SortedSet<string>(StringComparer.Ordinal);
        Collect(schema, names);
        return ImmutableCollectionsMarshal.AsImmutableArray(names.ToArray());
    }

    internal static bool PreventsOffering(ToolWarningKind kind)
        => kind is not ToolWarningKind.DescriptionTooLong
            and not ToolWarningKind.ParameterTooLong;

    private static ToolWarning Warn(DeclaredTool tool, ToolWarningKind kind, string reason)
        => new(tool.PluginId, tool.ToolId, kind, $"Tool {tool.ToolId} is not offered: {reason}");

    private static ToolWarning Advise(DeclaredTool tool, ToolWarningKind kind, string length)
        => new(tool.PluginId, tool.ToolId, kind,
            $"Tool {tool.ToolId} has a description-length warning: {length}; the recommended "
            + $"target is {DescriptionCharacterTarget}. The full text is retained.");

    private static void Collect(JsonElement schema, SortedSet<string> names)
    {
        // Anything other than an object, such as a boolean schema, contributes no names.
        if (schema.ValueKind is not JsonValueKind.Object) { return; }
        if (schema.TryGetProperty("properties", out var properties)
            && properties.ValueKind is JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                names.Add(property.Name);
                Collect(property.Value, names);
            }
        }
        if (schema.TryGetProperty("items", out var items))
        {
            // An array-valued items gives one schema per position; any other value is walked as a
            // single schema, and contributes only if it is an object.
            if (items.ValueKind is JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray()) { Collect(item, names); }
            }
            else
            {
                Collect(items, names);
            }
        }
        // Every alternative under oneOf and anyOf is walked, so a name present in any one
        // alternative is counted.
        foreach (var combinator in new[] { "oneOf", "anyOf" })
        {
            if (schema.TryGetProperty(combinator, out var alternatives)
                && alternatives.ValueKind is JsonValueKind.Array)
            {
                foreach (var alternative in alternatives.EnumerateArray()) { Collect(alternative, names); }
            }
        }
    }
}
