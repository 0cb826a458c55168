/*
 * Gives a plugin generation read access to live conversations: Read turns the host's current
 * snapshot into a LiveConversation tagged with a revision, and ReadPreviewAsync fetches a ready
 * PNG preview. Both throw once the generation is fenced, and revisions come from one counter
 * shared by all sessions under a lock.
 */
using System.Collections.Immutable;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using ChatMessage = Taldenix.Agent.Host.Core.Session.ChatMessage;

namespace Taldenix.Agent.Host.Core.Plugins;

internal sealed class PluginLiveConversations(IServiceProvider hostServices,
                                              PluginGenerationLifetime generation)
	: ILiveConversations
{
	private readonly object gate = new();
    /// <summary>
    /// Last snapshot object and revision handed out per session; a new revision is issued only when
    /// the host returns a different snapshot object.
    /// </summary>
    private readonly Dictionary<Guid, (ConversationSnapshot Snapshot, long Revision)> seen = [];
	/// <summary>
	/// Shared across sessions, so revisions increase across all sessions rather than per session.
	/// </summary>
	private long revision;
	public LiveConversation Read(Guid sessionId)
    {
        generation.ThrowIfFenced();
            var conversation = hostServices.GetRequiredService<ISessionsView>()
                                           .Conversation(sessionId);
            lock (gate)
            {
                if (conversation is null)
                {
                    // Forgetting the entry means a conversation that reappears gets a fresh
                    // revision.
                    seen.Remove(sessionId);
                    return null;
                }
                // Change is decided by reference: session A's first read gets 1, B's gets 2,
                // rereading A's same snapshot keeps 1, and a new snapshot for A gets 3.
                if (!seen.TryGetValue(sessionId, out var revised) ||
                    !ReferenceEquals(revised.Snapshot, conversation))
                {
                    revised = (conversation, ++revision);
                    seen[sessionId] = revised;
                }
                // Attachment names and preview metadata are both ordered by Position, so index i
                // in each list describes the same preview.
                return new LiveConversation(
                        conversation.Busy,
                        conversation.Streaming,
                        revised.Revision,
                        [.. conversation.WaitingPrompts.Select(waiting => new WaitingMessage(
                            waiting.PromptId,
                            waiting.Text,
                            waiting.Previews.Count)
                        {
                            AttachmentNames = [.. waiting.Previews
                                .OrderBy(preview => preview.Position)
                                .Select(preview => preview.Name)],
                            Previews = [.. waiting.Previews
                                .OrderBy(preview => preview.Position)
                                .Select(ChatMessage.PreviewMetadataOf)],
                        })])
                    {
                        Messages = [.. conversation.Messages.Select(message => message.ToLive())],
                        Reasoning = conversation.Reasoning,
                        Progress = conversation.Progress,
                        ActiveResponseId = conversation.ActiveResponseId,
                        MessageOffset = conversation.MessageOffset,
                        HasOlderMessages = conversation.HasOlderMessages,
                        CanSteer = conversation.CanSteer,
                    };
            }
        }

    public async Task<(byte[] Data, int? Width, int? Height)?> ReadPreviewAsync(
        Guid sessionId, Guid holderId, Guid previewId,
        CancellationToken cancellationToken = default)
    {
        // The operation is disposed when the method ends, and its token, not the caller's token
        // directly, is passed to the session command.
        using var operation = new PluginOwnedOperation(generation, cancellationToken);
        generation.ThrowIfFenced();
        var preview = await hostServices.GetRequiredService<ISessionCommands>()
                                 .ReadAttachmentPreviewAsync(
                                     new ConversationOwner(sessionId),
                                     holderId, previewId, operation.Token)
                                 .ConfigureAwait(false);
        // Checked again after the await so a generation fenced meanwhile receives no data.
        generation.ThrowIfFenced();
        // Only a ReadyImage status with PNG bytes yields a result, as an array with its
        // dimensions; any other status gives null.
        return preview is { Status: AttachmentPreviewStatus.ReadyImage, Png: { } png }
            ? (png.ToArray(), preview.Width, preview.Height)
            : null;
    }
}
