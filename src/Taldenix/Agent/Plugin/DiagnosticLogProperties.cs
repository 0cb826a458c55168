/*
 * Builds a new log-property dictionary with ordinal keys from an optional owner and workspace.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugin;

public static class DiagnosticLogProperties
{
    public const string OwnerId = "OwnerId";
    public const string Workspace = "Workspace";

    public static IReadOnlyDictionary<string, object> For(ConversationOwner? owner, string? workspace)
    {
        var properties = new Dictionary<string, object>(StringComparer.Ordinal);
        // A null input leaves its key out instead of storing null, so two nulls give an empty
        // dictionary.
        if (owner is not null)
            properties[OwnerId] = owner.Id;
        if (workspace is not null)
            properties[Workspace] = workspace;
        return properties;
    }
}
