/*
 * Describes one configured MCP server bound to a project, an owner and a directory, and derives
 * its level, backing file and display and log labels from the origin and config.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.Mcp;

internal sealed record McpRuntimeDefinition(
    string Key,
    string Identity,
    string Stamp,
    string Origin,
    Guid ProjectId,
    ConversationOwner Owner,
    ConversationKind OwnerKind,
    string Directory,
    McpServerConfig Config,
    McpClientCapabilities? Client = null,
    bool Disabled = false,
    string? AccountId = null)
{
    internal McpLevel Level => McpConfiguration.Level(Origin);

    /// <summary>
    /// Any origin other than "user" maps to the repository file, and an init value can override
    /// this.
    /// </summary>
    internal McpStore Store { get; init; } = Origin == "user" ? McpStore.UserFile : McpStore.RepositoryFile;

    internal string DisplayName => Origin + "/" + Config.Name;

    internal string? ProjectName { get; init; }

    internal string? AccountLabel { get; init; }

    /// <summary>
    /// A missing project name falls back to the first eight characters of the GUID, and a missing
    /// account label prints "Default".
    /// </summary>
    internal string LogLabel =>
        $"{DisplayName} | project {ProjectName ?? ProjectId.ToString()[..8]} | account {AccountLabel ?? "Default"} | {
            (OwnerKind == ConversationKind.Worker ? "worker" : "session")} {Owner.Id.ToString()[..8]}";
}
