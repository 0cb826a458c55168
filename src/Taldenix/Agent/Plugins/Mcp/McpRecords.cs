using System.Text.Json;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>A prompt a connection offers: its name, optional title and description, its arguments and the whole definition.</summary>
internal sealed record McpPrompt(string Name, string? Title, string? Description, IReadOnlyList<McpPromptArgument> Arguments, JsonElement Definition);

/// <summary>One argument a prompt takes.</summary>
internal sealed record McpPromptArgument(string Name, string? Title, string? Description, bool Required);

/// <summary>The tool filter a runtime applies: the rule and the version it was saved under, which only rises.</summary>
internal sealed record McpToolFilter(McpToolFilterRule Rule, long Version)
{
    internal static McpToolFilter All { get; } = new(McpToolFilterRule.All, 0);

    internal bool Allows(string name) => Rule.Allows(name);

    internal bool SameRules(McpToolFilter other) =>
        Rule.Include.SequenceEqual(other.Rule.Include, StringComparer.Ordinal) && Rule.Exclude.SequenceEqual(other.Rule.Exclude, StringComparer.Ordinal);
}

/// <summary>The fingerprint of a stdio entry and the workspace files it covers; Value is the hash of Canonical.</summary>
internal sealed record McpFingerprint(string Value, string Canonical, IReadOnlyList<McpCoveredFile> Covered, IReadOnlyList<string> Uncovered);

/// <summary>A workspace file a fingerprint covers, by its role, the path named and the file it resolves to.</summary>
internal sealed record McpCoveredFile(string Role, string LexicalPath, string ResolvedTarget, string Sha256);

/// <summary>The entry that won over an entry of the same name.</summary>
internal sealed record McpOverride(string ControlKey, string Name, McpLevel Level, McpStore Store, string StoreLabel);

/// <summary>An account of a server as the details page lists it; null flags are unknown.</summary>
internal sealed record McpAccountDetails(string Id, string? Label, bool? SignedIn, bool? SecretsSaved);

/// <summary>A credential a server's entry names and whether it is saved.</summary>
internal sealed record McpSecretDetails(string Name, bool Saved);

/// <summary>What a server's catalogs hold, as counts, with the capabilities it declared.</summary>
internal sealed record McpCatalogDetails(int ToolsOffered, int ToolsTotal, int Resources, int ResourceTemplates, int Prompts, McpServerCapabilities Capabilities);
