/*
 * Declares an input-queue owner with a kind, an id, and settable prompt-sequence and
 * queue-revision counters, and lists the export field types.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

public interface IInputQueueOwner
{
    ConversationKind Kind { get; }
    Guid Id { get; }
    long NextPromptSequence { get; set; }
    long QueueRevision { get; set; }
}

internal enum ExportFieldType
{
    Uuid,
    Int32,
    Int64,
    Bool,
    String,
    Timestamp,
    Ticks,
    Bytes,
    Json,
    Payload,
    Enum
}
