/*
 * Sends one plugin response to every generation in the current publication snapshot. The response
 * is validated and captured once, and then the same captured value is enqueued on each generation.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Plugins;

/// <summary>
/// Delivers plugin responses to the response queues of all published generations.
/// </summary>
public sealed class PluginResponseDispatcher(PluginPublicationState publication)
{
    internal async Task EnqueueAsync(PluginResponse response, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(response);
        // A response with any empty identity is rejected before a snapshot is taken or anything is
        // queued.
        if (response.NotificationId == Guid.Empty || response.SessionId == Guid.Empty || response.RunId == Guid.Empty)
        {
            throw new ArgumentException("Response notification identities cannot be empty.", nameof(response));
        }

        PluginResponse copied = Capture(response);
        PluginPublication snapshot = await publication.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        foreach (PublishedPluginGeneration generation in snapshot.Generations.Values)
        {
            // Generations without a response queue are skipped.
            generation.Responses?.Enqueue(copied);
        }
    }

    /// <summary>
    /// This gives a new response with a replaced Message, and a replaced stored Message only when
    /// StoredResponse exists.
    /// </summary>
    internal static PluginResponse Capture(PluginResponse response) => response with
    {
        Message = CaptureMessage(response.Message),
        StoredResponse = response.StoredResponse is null
            ? null
            : response.StoredResponse with { Message = CaptureMessage(response.StoredResponse.Message) }
    };

    private static LlmChatMessage CaptureMessage(LlmChatMessage message) =>
        Inference.MessageCopies.Capture(message);
}
