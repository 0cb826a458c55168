/*
 * Builds a catalog from provider definitions and rejects any set where two share an id or a
 * transport. The survivors are kept in setup display order, and SetupDefinitions rebuilds its
 * array from that list on every read.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>Validates discovered provider registrations and exposes provider-owned setup metadata.</summary>
public sealed class LlmProviderCatalog
{
    public LlmProviderCatalog(IEnumerable<LlmProviderDefinition> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Materializes the input once so that both duplicate checks and the sort read the same
        // snapshot.
        var knownProviders = providers.ToArray();

        // A group with a second element means a duplicate, and ordinal comparison treats "Chat"
        // and "chat" as different ids.
        var duplicateId = knownProviders.GroupBy(provider => provider.Id, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Skip(1).Any());
        if (duplicateId is not null)
        {
            throw new InvalidOperationException(
                $"Multiple LLM provider definitions are registered with id '{duplicateId.Key}'.");
        }

        var duplicateTransport = knownProviders.GroupBy(provider => provider.Transport)
            .FirstOrDefault(group => group.Skip(1).Any());
        if (duplicateTransport is not null)
        {
            throw new InvalidOperationException(
                $"Multiple LLM provider definitions are registered for transport {duplicateTransport.Key}.");
        }

        // Equal DisplayOrder values fall back to ordinal DisplayName, so (1,"B") precedes (2,"A").
        SupportedProviders = [.. knownProviders.OrderBy(provider => provider.DisplayOrder)
            .ThenBy(provider => provider.DisplayName, StringComparer.Ordinal)];
    }

    /// <summary>Gets providers in setup display order.</summary>
    public IReadOnlyList<LlmProviderDefinition> SupportedProviders { get; }

    /// <summary>Gets provider-owned setup definitions in provider order.</summary>
    public IReadOnlyList<InferenceSetupDefinition> SetupDefinitions =>
        SupportedProviders.Select(provider => provider.SetupDefinition).ToArray();
}
