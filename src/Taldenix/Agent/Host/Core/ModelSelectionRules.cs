/*
 * Checks a model selection before it is used: the route and its connection, provider and model ids
 * must all be present and not blank, and any thinking level or service tier that is given must be
 * a known value.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core;

/// <summary>Validates a model selection.</summary>
public static class ModelSelectionRules
{
    public static void Validate(ModelSelection? selection)
    {
        // A null selection is accepted without any check.
        if (selection is null)
            return;

        ArgumentNullException.ThrowIfNull(selection.Route);
        ArgumentException.ThrowIfNullOrWhiteSpace(selection.Route.ConnectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(selection.Route.ProviderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(selection.Route.ModelId);

        if (selection.ThinkingLevel is { } level && !level.IsKnown)
            throw new ArgumentOutOfRangeException(nameof(selection), level, "The thinking level is not a known reasoning level.");
        if (selection.ServiceTier is { } tier && !tier.IsKnown)
            throw new ArgumentOutOfRangeException(nameof(selection), tier, "The service tier is not a known tier.");
    }
}
