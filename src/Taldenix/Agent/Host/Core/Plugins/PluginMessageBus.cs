/*
 * Gives one plugin generation a handle on the message bus. It may publish only on topics found in
 * its declarations, and its subscriptions go through PluginSubscription under the "Bus.Message"
 * label. Each call first builds a PluginOwnedOperation, which enters an owned operation on the
 * generation lifetime and supplies the token passed to the underlying MessageBus. Disposing the
 * operation when the call ends releases both the linked token source and the invocation.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// A message bus capability scoped to one plugin generation. Every operation runs
/// under that generation's lifetime.
/// </summary>
public sealed class PluginMessageBus : IMessageBus
{
    private readonly MessageBus bus;
    private readonly PluginGenerationLifetime generation;

    internal PluginMessageBus(
        MessageBus bus,
        PluginGenerationLifetime generation,
        ImmutableArray<BusTopicDeclaration> declarations)
    {
        this.bus = bus;
        this.generation = generation;
        // A default ImmutableArray cannot be enumerated, so it is replaced with an empty one to
        // keep the lookup in PublishAsync working; with no declarations, every publish is
        // rejected.
        Declarations = declarations.IsDefault ? [] : declarations;
    }

    internal ImmutableArray<BusTopicDeclaration> Declarations { get; }

    public async ValueTask PublishAsync(
        string topic,
        JsonElement payload,
        bool retain = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(topic);
        // Matching against each declaration's Relative value is exact and ordinal, so a topic that
        // differs only in case is rejected as undeclared. If two declarations share a relative
        // topic, the first one is used.
        var declaration = Declarations.FirstOrDefault(item => item.Relative == topic)
            ?? throw new UndeclaredTopicException($"The manifest does not declare the topic {topic}.");

        // The operation is entered before anything is sent, so a generation that no longer accepts
        // owned operations fails here without touching the bus.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        await bus.PublishAsync(generation.PluginId, declaration, payload, retain, operation.Token).ConfigureAwait(false);
    }

    public ValueTask<IPluginRegistration> SubscribeAsync(
        string topicFilter,
        Func<BusMessage, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Adapts the public callback, which receives only the message, to the delivery-shaped
        // callback that the internal subscribe path expects.
        ValueTask wrapped(BusDelivery delivery, CancellationToken token) => callback(delivery.Message, token);
        return SubscribeExpiringAsync(topicFilter, wrapped, cancellationToken);
    }

    internal async ValueTask<IPluginRegistration> SubscribeExpiringAsync(
        string topicFilter,
        Func<BusDelivery, CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
    {
        BusTopics.ValidateFilter(topicFilter);
        ArgumentNullException.ThrowIfNull(callback);
        // This operation and its token last only until the subscribe call returns, so they guard
        // the registration step and not later deliveries.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        return await PluginSubscription<BusDelivery>.SubscribeAsync(
            generation,
            "Bus.Message",
            "MessageBus",
            async (wrapped, token) => await bus.SubscribeExpiringAsync(topicFilter, wrapped, token).ConfigureAwait(false),
            callback,
            operation.Token).ConfigureAwait(false);
    }
}

/// <summary>
/// Enters an owned operation on a plugin generation and, unless it is a retiring invocation,
/// links the caller's cancellation with the generation's lifetime.
/// </summary>
internal sealed class PluginOwnedOperation : IDisposable
{
    private readonly PluginGenerationLifetime.Invocation invocation;
    private readonly System.Threading.CancellationTokenSource? linked;

    internal PluginOwnedOperation(PluginGenerationLifetime generation, CancellationToken cancellationToken)
    {
        // A caller token that is already cancelled throws before the generation is entered.
        cancellationToken.ThrowIfCancellationRequested();
        // If entry is refused, a retiring invocation gets OperationCanceledException tied to the
        // lifetime token, and any other caller gets InvalidOperationException.
        if (!generation.TryEnterOwnedOperation(out invocation, out var retiringInvocation))
        {
            if (generation.IsRetiringInvocation)
            {
                throw new OperationCanceledException(generation.Lifetime);
            }

            throw new InvalidOperationException("The plugin generation is not accepting owned operations.");
        }

        // A retiring invocation keeps only the caller's token, so the generation's lifetime cannot
        // cancel it. Other callers are cancelled by whichever of the two tokens fires first.
        linked = retiringInvocation
            ? null
            : System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, generation.Lifetime);
        Token = linked?.Token ?? cancellationToken;
    }

    internal CancellationToken Token { get; }

    public void Dispose()
    {
        linked?.Dispose();
        invocation.Dispose();
    }
}
