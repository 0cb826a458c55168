/*
 * Pages the stored session log into provider-neutral chat entries for the model context. ReadAsync
 * pulls store pages until enough whole turns are gathered. Page splits them into turns at each
 * user entry and gives each turn one id. AddMessages turns each stored entry into a chat message
 * plus one message per tool result.
 */
using System.Globalization;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Adapts the temporally linked session log to the provider-neutral cursor contract. Provider message shape stays behind
/// an inference-owned codec; orchestration never reads provider-specific metadata or model state.
/// </summary>
internal sealed class StoredConversationTranscript : ILlmConversationTranscript
{
    private ISessionStore store;
    private ConversationOwner owner;
    private IInferencePayloadCodec codec;

    public StoredConversationTranscript(ISessionStore store, ConversationOwner owner, IInferencePayloadCodec codec)
    {
        this.store = store;
        this.owner = owner;
        this.codec = codec;
    }

    public async Task<LlmTranscriptPage> ReadAsync(string? cursor, int limit, CancellationToken cancellationToken = default)
    {
        // The limit is soft, because a page can exceed it to keep a turn whole.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        // NumberStyles.None accepts only plain digits, so a valid cursor is the unsigned sequence
        // string that Page returns.
        long? next = cursor is null ? null : long.Parse(cursor, NumberStyles.None, CultureInfo.InvariantCulture);
        List<StoredTranscriptEntry> read = new();
        // Holds the entry count up to the end of the last complete turn; 0 means no boundary has
        // been seen yet.
        int closed = 0;
        while (true)
        {
            StoredTranscript page = await store.ReadTranscriptAsync(owner, new TranscriptPage(next, limit), toolFeature: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (StoredTranscriptEntry entry in page.Entries)
            {
                // Example with limit 3 and roles U A A U A U: at the second U, read holds 3, so
                // closed becomes 3. At the third U, read holds 5, which is more than 3, so the
                // first 3 entries are returned.
                if (entry.Role == "user" && read.Count > 0)
                {
                    if (read.Count > limit)
                    {
                        // With no earlier boundary, a single oversized turn is returned whole
                        // rather than split.
                        return Page(read, closed > 0 ? closed : read.Count, false);
                    }

                    closed = read.Count;
                }

                read.Add(entry);
            }

            next = page.NextCursor;
            // An empty page also ends the loop, even if the store still gives a cursor.
            if (next is null || page.Entries.Count == 0)
            {
                break;
            }
        }

        // Past the log's end, an over-limit read with a boundary drops its trailing partial turn,
        // which is reread from the returned cursor on the next call.
        return read.Count <= limit || closed == 0 ? Page(read, read.Count, true) : Page(read, closed, false);
    }

    private LlmTranscriptPage Page(List<StoredTranscriptEntry> read, int count, bool end)
    {
        List<LlmAgentContextEntry> entries = new();
        int start = 0;
        // Running to index == count flushes the last group, which has no following user entry to
        // close it.
        for (int index = 0; index <= count; index++)
        {
            if (index > start && (index == count || read[index].Role == "user"))
            {
                List<StoredTranscriptEntry> group = read.GetRange(start, index - start);
                string? turn = group.Select(entry => entry.Response?.Execution.LlmTurnId).FirstOrDefault(id => id is not null);
                turn ??= group[0].Id.ToString("N");
                foreach (StoredTranscriptEntry entry in group)
                {
                    AddMessages(entries, entry, turn);
                }

                start = index;
            }
        }

        // The cursor is the sequence of the last included entry, or null at the end or on an empty
        // page.
        return new LlmTranscriptPage(entries.AsReadOnly(), end || count == 0 ? null : read[count - 1].Sequence.ToString(CultureInfo.InvariantCulture));
    }

    private void AddMessages(List<LlmAgentContextEntry> entries, StoredTranscriptEntry entry, string turnId)
    {
        string id = entry.Id.ToString("N");
        LlmChatMessage? message = entry.Role switch
        {
            "user" => new LlmChatMessage("user", entry.Text),
            "assistant" => entry.Response is null ? new LlmChatMessage("assistant", entry.Text) : codec.DecodeMessage(entry.Response.Message),
            _ => null
        };
        if (message is not null)
        {
            entries.Add(new LlmAgentContextEntry(id, turnId, message));
        }

        for (int index = 0; index < entry.ToolResults.Count; index++)
        {
            TranscriptToolResult result = entry.ToolResults[index];
            // Each tool result becomes its own empty-text user message, with the index suffix
            // keeping ids distinct.
            entries.Add(new LlmAgentContextEntry($"{id}-{index}", turnId, new LlmChatMessage("user", string.Empty) { ToolResults = [ToolResultBridge.ToChat(result.CallId, result.Result, ToolResultBridge.Project(result.Result))] }));
        }
    }
}
