/*
 * Checks each published payload against its topic declaration, can keep the latest message per
 * topic until it expires, and sends messages to subscribers through a change feed. PublishAsync
 * checks the payload's size and schema, stamps the message with a time and sends it. A new
 * subscriber registers on the feed first, then gets a replay of matching unexpired retained
 * messages, each marked as retained. The retained map is an immutable dictionary replaced under a
 * lock, and expired entries are pruned only when a subscription asks for a replay.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>The Host-owned bus: validation, retained state and expiring topic delivery.</summary>
public sealed class MessageBus
{
    /// <summary>
    /// The limit is 1 MiB and counts the payload's UTF-8 JSON bytes.
    /// </summary>
    private const int MaximumPayloadBytes = 1048576;

    private readonly IPluginToolSchemaValidator schemas;
    private readonly TimeProvider time;
    private readonly ChangeFeed<BusDelivery> feed;
    private readonly object gate;
    /// <summary>
    /// Keyed by full topic with ordinal comparison, so each topic keeps at most one retained
    /// message.
    /// </summary>
    private ImmutableDictionary<string, (BusMessage Message, DateTimeOffset Expires)> retained;

    /// <summary>Initialises the bus.</summary>
    public MessageBus(IPluginToolSchemaValidator schemas, TimeProvider time)
    {
        this.schemas = schemas;
        this.time = time;
        feed = new ChangeFeed<BusDelivery>("Bus.Message", nameof(MessageBus), Serilog.Log.Logger);
        gate = new object();
        retained = ImmutableDictionary.Create<string, (BusMessage Message, DateTimeOffset Expires)>(StringComparer.Ordinal);
    }

    /// <summary>Validates current topic authority and delivers a declared-schema payload.</summary>
    public async ValueTask PublishAsync(string publisher, BusTopicDeclaration declaration,
        JsonElement payload, bool retain, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publisher);
        ArgumentNullException.ThrowIfNull(declaration);
        cancellationToken.ThrowIfCancellationRequested();
        // The size is measured by serialising the element again, so it counts the compact JSON and
        // not the caller's original text.
        if (JsonSerializer.SerializeToUtf8Bytes(payload).Length > MaximumPayloadBytes)
        {
            throw new BusPayloadException($"A bus payload is at most {MaximumPayloadBytes} bytes of JSON.",
                "payload");
        }

        // Without a declared JSON schema, only a JSON string is accepted, so a payload such as 42
        // or {} is rejected.
        var valid = declaration.JsonSchema is { } schema
            ? schemas.Evaluate(schema, payload, cancellationToken)
            : payload.ValueKind == JsonValueKind.String;
        if (!valid)
        {
            throw new BusPayloadException(
                $"The payload does not match the declared {declaration.Schema} schema.", "payload");
        }

        var now = time.GetUtcNow();
        // The topic is the publisher, then a slash, then the declared relative name: publisher "a"
        // and relative "b/c" give "a/b/c". Clone lets the payload outlive the caller's
        // JsonDocument.
        var message = new BusMessage(publisher + "/" + declaration.Relative, publisher, payload.Clone(), false, now);
        var expires = now + declaration.Lifetime;
        if (retain)
        {
            // Replaces any earlier retained message for the same topic.
            lock (gate) retained = retained.SetItem(message.Topic, (message, expires));
        }
        await feed.SendAsync(new BusDelivery(message, expires)).ConfigureAwait(false);
    }

    /// <summary>Subscribes before replaying retained messages, so they also reach this caller.</summary>
    public ValueTask<IPluginRegistration> SubscribeAsync(string topicFilter,
        Func<BusMessage, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(callback);
        return SubscribeExpiringAsync(topicFilter,
            (delivery, token) => callback(delivery.Message, token), cancellationToken);
    }

    internal async ValueTask<IPluginRegistration> SubscribeExpiringAsync(string topicFilter,
        Func<BusDelivery, CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
    {
        BusTopics.ValidateFilter(topicFilter);
        ArgumentNullException.ThrowIfNull(callback);

        // Subscribing before the replay means a message published during the replay is not lost,
        // though it may arrive both live and replayed.
        var registration = await feed.SubscribeAsync((delivery, token) =>
            BusTopics.Matches(topicFilter, delivery.Message.Topic) ? callback(delivery, token) : ValueTask.CompletedTask,
            cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var (message, expires) in Retained(topicFilter))
            {
                // The replayed copy is flagged as retained and keeps its original expiry.
                await callback(new BusDelivery(message with { Retained = true }, expires), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // A failed replay detaches the feed subscription, which the caller never receives.
            await registration.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        return registration;
    }

    /// <summary>Remaining unexpired matching messages in deterministic topic order, pruning expired state.</summary>
    private (BusMessage Message, DateTimeOffset Expires)[] Retained(string topicFilter)
    {
        var now = time.GetUtcNow();
        lock (gate)
        {
            // An entry whose expiry equals the current time counts as expired.
            retained = retained.RemoveRange(retained.Where(item => item.Value.Expires <= now).Select(item => item.Key));
            return retained.Values.Where(item => BusTopics.Matches(topicFilter, item.Message.Topic))
                .OrderBy(item => item.Message.Topic, StringComparer.Ordinal).ToArray();
        }
    }
}

/// <summary>
/// SubscribeAsync passes only the message to its callback, while SubscribeExpiringAsync also passes
/// the expiry.
/// </summary>
internal sealed record BusDelivery(BusMessage Message, DateTimeOffset Expires);
