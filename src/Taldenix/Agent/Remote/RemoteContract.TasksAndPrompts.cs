/*
 * Immutable records for remote prompt, task and session-update messages; the prompt records share
 * a PromptId field and the task records a TaskId field.
 */
namespace Taldenix.Agent.Remote;

public sealed record RemoteSent(Guid PromptId);
public sealed record RemotePromptAnswer(Guid PromptId, RemoteReply Reply);
public sealed record RemotePromptDismiss(Guid PromptId);
/// <summary>
/// SessionId may be null here, while RemoteTaskAccepted always carries one.
/// </summary>
public sealed record RemoteTaskStart(Guid TaskId, Guid ProjectId, Guid? SessionId, string Prompt, string OriginName, IReadOnlyList<Guid> UploadIds);
public sealed record RemoteTaskAccepted(Guid TaskId, Guid SessionId);
public sealed record RemoteTaskAck(Guid TaskId, long Sequence);
public sealed record RemoteSessionUpdate(Guid SessionId, long? BaseSequence, bool? Busy, IReadOnlyList<RemoteEntry>? Entries, RemoteStreamChange Stream, IReadOnlyList<RemoteWaitingMessage> Queue)
{
    /// <summary>
    /// This sits outside the positional constructor, so it stays false unless set in an object
    /// initializer.
    /// </summary>
    public bool ReadRequired { get; init; }
    public System.Text.Json.JsonElement? Observation { get; init; }
}
