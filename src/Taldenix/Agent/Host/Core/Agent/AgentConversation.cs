/*
 * Keeps a thread's messages as entries that each carry their own entry id and a turn id, behind a
 * lock, with a revision counter that is bumped on each change. Messages enter through Append,
 * ReplaceMessages or Restore and leave through Messages or Capture, and every one of these paths
 * goes through CaptureMessage. So stored entries and returned values share no collections or byte
 * arrays. Restore checks that tool calls and tool results pair up before it installs anything, and
 * it adopts the snapshot's revision instead of incrementing.
 */
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Agent;

/// <summary>
/// A thread's request context. The lock is held only while values are copied into or out of it.
/// </summary>
public sealed class AgentConversation
{
    private readonly Lock guard = new();
    private readonly List<LlmAgentContextEntry> entries = [];
    /// <summary>
    /// Raised with checked arithmetic, so an overflow throws instead of wrapping; Restore
    /// overwrites it with the snapshot's value rather than adding to it.
    /// </summary>
    private long revision;

    /// <summary>Creates an empty conversation.</summary>
    public AgentConversation()
    {
    }

    /// <summary>Imports messages, starting a new turn at each user input.</summary>
    public AgentConversation(IReadOnlyList<LlmChatMessage> messages)
        => ReplaceMessages(messages);

    /// <summary>Gets the number of messages.</summary>
    public int Count
    {
        get
        {
            using var _ = guard.EnterScope();
            return entries.Count;
        }
    }

    /// <summary>Gets detached copies of the messages.</summary>
    public IReadOnlyList<LlmChatMessage> Messages
    {
        get
        {
            using var _ = guard.EnterScope();
            // Copies are made while the lock is held, so each caller gets its own array that later
            // appends cannot change.
            return entries.Select(entry => CaptureMessage(entry.Message)).ToArray().AsReadOnly();
        }
    }

    /// <summary>Appends a message to the given or a new turn and returns its entry identity.</summary>
    public string Append(LlmChatMessage message, string? turnId = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A null turnId starts a fresh turn; a supplied one must be non-blank, but it is not
        // checked against existing entries, so any string either joins or opens a turn.
        if (turnId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(turnId);
        }

        using var _ = guard.EnterScope();
        var entryId = Guid.NewGuid().ToString("N");
        entries.Add(new LlmAgentContextEntry(entryId, turnId ?? Guid.NewGuid().ToString("N"), CaptureMessage(message)));
        revision = checked(revision + 1L);
        return entryId;
    }
    /// <summary>Gets the identity of the last entry's turn, or throws when the thread is empty.</summary>
    public string CurrentTurnId
    {
        get { using var _ = guard.EnterScope(); return entries.Count == 0 ? throw new InvalidOperationException("There is no input turn.") : entries[^1].TurnId; }
    }

    /// <summary>
    /// Removes the last entry when it is the given unsent user input.
    /// </summary>
    public void RemoveUnsentInput(string entryId)
    {
        using var _ = guard.EnterScope();
        // Only a user record without tool results counts as input; a tool-result user record, or
        // input that is no longer last, cannot be withdrawn.
        if (entries.Count == 0 || entries[^1].Id != entryId || entries[^1].Message.Role != "user" || entries[^1].Message.ToolResults.Count != 0)
        {
            throw new InvalidOperationException("Only the last unsent user input can be withdrawn.");
        }
        entries.RemoveAt(entries.Count - 1);
        // Withdrawing is a change like any other and moves the revision forward.
        revision = checked(revision + 1L);
    }

    /// <summary>Replaces the whole conversation without sharing message collections.</summary>
    public void ReplaceMessages(IReadOnlyList<LlmChatMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        // This initial id covers leading messages that come before the first user input. For
        // example, [system, user, assistant, user with tool results, user] gets turns T0, T1, T1,
        // T1, T2.
        var turnId = Guid.NewGuid().ToString("N");
        var captured = messages.Select(message =>
        {
            ArgumentNullException.ThrowIfNull(message);
            if (message.Role == "user" && message.ToolResults.Count == 0)
            {
                turnId = Guid.NewGuid().ToString("N");
            }
            return new LlmAgentContextEntry(Guid.NewGuid().ToString("N"), turnId, CaptureMessage(message));
        }).ToArray();
        using var _ = guard.EnterScope();
        entries.Clear();
        entries.AddRange(captured);
        revision = checked(revision + 1L);
    }

    /// <summary>Captures an immutable snapshot.</summary>
    public LlmAgentContext Capture()
    {
        using var _ = guard.EnterScope();
        return new()
        {
            Revision = revision,
            Entries = entries.Select(entry => entry with { Message = CaptureMessage(entry.Message) }).ToArray().AsReadOnly(),
        };
    }

    /// <summary>Validates a context and installs a copy of it without mutating its input.</summary>
    public void Restore(LlmAgentContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only format version 3 is accepted; any other version throws before the entries are
        // looked at.
        if (context.FormatVersion != 3)
        {
            throw new NotSupportedException($"Context format {context.FormatVersion} is unsupported.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(context.Revision);
        ArgumentNullException.ThrowIfNull(context.Entries);
        // Entry ids are compared ordinally, so ids that differ only in case are distinct.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var captured = context.Entries.Select(entry =>
        {
            ArgumentNullException.ThrowIfNull(entry);
            ArgumentException.ThrowIfNullOrWhiteSpace(entry.Id);
            ArgumentException.ThrowIfNullOrWhiteSpace(entry.TurnId);
            if (!identities.Add(entry.Id))
            {
                throw new ArgumentException("Context entry identities must be unique.", nameof(context));
            }
            return entry with { Message = CaptureMessage(entry.Message) };
        }).ToArray();
        // Holds the ids of assistant tool calls still waiting for results. While it is non-empty,
        // only user records that carry tool results may follow.
        var pendingCalls = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in captured)
        {
            var message = entry.Message;
            if (message.Role is not ("user" or "assistant" or "system" or "developer"))
            {
                throw new ArgumentException("The context contains an unsupported message role.", nameof(context));
            }
            if (message.ToolResults.Count > 0 && message.Role != "user")
            {
                throw new ArgumentException("Tool results require a user record.", nameof(context));
            }
            // Trace: an assistant calls a and b; a user result for a leaves {b}; a following plain
            // message throws here; a user result for b would have emptied the set.
            if (pendingCalls.Count > 0 && message.ToolResults.Count == 0)
            {
                throw new ArgumentException("A checkpoint cannot split an assistant/tool-result group.", nameof(context));
            }
            if (message.ToolCalls.Count > 0)
            {
                if (message.Role != "assistant")
                {
                    throw new ArgumentException("Tool calls require an assistant record.", nameof(context));
                }
                foreach (var call in message.ToolCalls)
                {
                    ArgumentException.ThrowIfNullOrWhiteSpace(call.Id);
                    // A call id may be reused once its earlier group has been fully answered,
                    // because ids are removed as results arrive.
                    if (!pendingCalls.Add(call.Id))
                    {
                        throw new ArgumentException("A tool group cannot repeat a call identity.", nameof(context));
                    }
                }
            }
            if (message.ToolResults.Count > 0)
            {
                if (pendingCalls.Count == 0)
                {
                    throw new ArgumentException("Tool results require a preceding assistant call group.", nameof(context));
                }
                foreach (var result in message.ToolResults)
                {
                    // Remove fails on an unknown id or a second result for the same call, so each
                    // call is answered exactly once.
                    if (!pendingCalls.Remove(result.ToolCallId))
                    {
                        throw new ArgumentException("A tool result must match its pending call exactly once.", nameof(context));
                    }
                }
            }
        }
        // A snapshot ending with unanswered calls is rejected, so restored context always ends on
        // a complete group.
        if (pendingCalls.Count > 0)
        {
            throw new ArgumentException("A checkpoint must include results for every issued tool call.", nameof(context));
        }

        using var _ = guard.EnterScope();
        entries.Clear();
        entries.AddRange(captured);
        // The revision is taken as given rather than incremented, so capture followed by restore
        // reproduces the same revision.
        revision = context.Revision;
    }

    internal static LlmChatMessage CaptureMessage(LlmChatMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The `with` copies the scalar fields, then replaces each collection with a fresh
        // read-only array; attachments and tool results are copied in depth as well.
        return message with
        {
            Attachments = message.Attachments.Select(CaptureAttachment).ToArray().AsReadOnly(),
            OmittedAttachments = message.OmittedAttachments.ToArray().AsReadOnly(),
            ToolCalls = message.ToolCalls.ToArray().AsReadOnly(),
            ToolResults = message.ToolResults.Select(CaptureResult).ToArray().AsReadOnly(),
        };
    }

    private static LlmMessageAttachment CaptureAttachment(LlmMessageAttachment attachment)
        => attachment is LlmAttachment payload
            ? payload with { Data = payload.Data.ToArray() }
            : attachment;

    /// <summary>
    /// Only provider tool results have their output parts copied and their structured content
    /// cloned when present; other result kinds are kept as they are.
    /// </summary>
    private static LlmClientToolResult CaptureResult(LlmClientToolResult result)
        => result is LlmToolResult provider
            ? provider with
            {
                Output = provider.Output with
                {
                    Parts = provider.Output.Parts.Select(CapturePart).ToArray().AsReadOnly(),
                    StructuredContent = provider.Output.StructuredContent?.Clone(),
                },
            }
            : result;

    /// <summary>
    /// Binary parts always get a new data array; resource parts are copied only when their data is
    /// not null, and all other parts are kept as they are.
    /// </summary>
    private static LlmToolOutputPart CapturePart(LlmToolOutputPart part)
        => part switch
        {
            LlmToolOutputBinary binary => binary with { Data = binary.Data.ToArray() },
            LlmToolOutputResource { Data: { } data } resource => resource with { Data = data.ToArray() },
            _ => part,
        };
}
