using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

/// <summary>
/// One server as the surface sees it: the definition plus where it is
/// stored, which is what an edit or a removal writes through.
/// </summary>
internal sealed record McpConfiguredServer(
    string ControlKey,
    string Origin,
    Guid? ProjectId,
    McpServerConfig Config)
{
    internal McpLevel Level => McpConfiguration.Level(Origin);

    /// <summary>
    /// Only the "user" origin maps to the user file; every other origin defaults to the repository
    /// file unless set at init.
    /// </summary>
    internal McpStore Store { get; init; } =
        Origin == "user" ? McpStore.UserFile : McpStore.RepositoryFile;

    internal string Id { get; init; }

    internal string FilePath { get; init; }

    internal JsonElement? Entry { get; init; }

    internal string Hash { get; init; }

    internal StructuredOrigin StructuredOrigin { get; init; }

    internal string StoreLabel => StoreLabelOf(Store);

    internal static string StoreLabelOf(McpStore store) => store switch
    {
        McpStore.UserFile => "from ~/.mcp.json",
        McpStore.RepositoryFile => "from the repository",
        McpStore.Shipped => "shipped with Taldenix",
        _ => "Taldenix",
    };

    internal string DisplayName => Origin + "/" + Config.Name;

    /// <summary>
    /// The secrets this definition needs that the user has not given:
    /// every <c>${secret:NAME}</c> a transport would resolve, in the order
    /// they are first written, each once.
    /// </summary>
    internal IReadOnlyList<string> SecretNames
    {
        get
        {
            var names = new List<string>();
            foreach (string text in Config.Environment.Values
                .Concat(Config.Headers.Values))
            {
                int held = 0;
                // Null values are skipped. The search restarts after each closing brace, so one
                // value can yield several names.
                while (text != null
                    && (held = text.IndexOf("${secret:", held,
                        StringComparison.Ordinal)) >= 0)
                {
                    int closing = text.IndexOf('}', held);
                    // An opening marker with no closing brace ends the scan of this value,
                    // including any later markers in it.
                    if (closing < 0) break;
                    // Nine is the length of "${secret:", so for "${secret:TOKEN}" the name is
                    // "TOKEN". An empty placeholder yields an empty name.
                    string name = text[(held + 9)..closing];
                    if (!names.Contains(name, StringComparer.Ordinal))
                        names.Add(name);
                    held = closing + 1;
                }
            }
            return names;
        }
    }

    internal string SecretKey(string name, string? accountId) =>
        McpSecretResolver.Key(new McpCredentialScope(ControlKey, accountId), name);
}
