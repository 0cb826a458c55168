/*
 * Guards the handoff of a published core provider. Each Begin must name this generation and its
 * exact ordered roles, and only one attempt may be in flight at a time. Begin stores the attempt's
 * Completion task, and later calls are refused until that task finishes.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PublishedCoreHandoff
{
    private readonly PluginGenerationLifetime generation;
    private readonly PluginBinding<ICoreProviderHandoff> binding;
    private readonly ImmutableArray<string> roles;
    private readonly object gate = new();
    private Task? active;

    public PublishedCoreHandoff(
        PluginGenerationLifetime generation,
        PluginBinding<ICoreProviderHandoff> binding,
        ImmutableArray<string> roles)
    {
        this.generation = generation;
        this.binding = binding;
        this.roles = roles;
    }

    internal CoreHandoffAttempt Begin(
        CoreHandoffContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A default roles array is rejected before SequenceEqual would use it. The match is
        // ordinal and order-sensitive, so the same roles in a different order fail.
        if (context.OperationId == Guid.Empty ||
            context.GenerationId != generation.GenerationId ||
            context.Roles.IsDefault ||
            !context.Roles.SequenceEqual(roles, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Handoff requires this generation's exact identity and complete ordered roles.",
                nameof(context));
        }

        lock (gate)
        {
            // A finished task, whether succeeded, faulted or cancelled, frees the provider; a null
            // task counts as free.
            if (active is { IsCompleted: false })
            {
                throw new InvalidOperationException(
                    "An earlier handoff has not released this provider.");
            }

            var attempt = new CoreHandoffAttempt(
                binding,
                context,
                cancellationToken);
            // Recording the attempt under the same lock stops two concurrent Begin calls from both
            // passing the check.
            active = attempt.Completion;
            return attempt;
        }
    }
}
