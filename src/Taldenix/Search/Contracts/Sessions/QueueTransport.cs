
namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// One queue snapshot: the current prompt queue plus the input rows and their attachments.
/// </summary>
public sealed record QueueSnapshotDto(
    Guid OwnerId,
    long QueueRevision,
    int Status,
    bool QuestionHeld,
    IReadOnlyList<PromptQueueRowDto> Queue,
    IReadOnlyList<InputDeliveryRowDto> Inputs,
    IReadOnlyList<InputAttachmentRowDto> Attachments);

/// <summary>
/// Enqueue argument: every row destined for the Owner database from one user input.
/// </summary>
public sealed record EnqueueArguments(
    Guid OwnerId,
    InputDeliveryRowDto Input,
    IReadOnlyList<InputAttachmentRowDto> Attachments,
    IReadOnlyList<PreviewRecordRowDto> Previews,
    IReadOnlyList<PendingPreviewLinkRowDto> Links,
    string AttachmentsFolder);

/// <summary>
/// Enqueue result: the recorded input plus the fresh queue.
/// </summary>
public sealed record EnqueuedInput(
    InputDeliveryRowDto Input,
    IReadOnlyList<InputAttachmentRowDto> Attachments,
    QueueSnapshotDto Queue);

/// <summary>
/// A prompt the agent is waiting on, with a flag for whether it carries attachments.
/// </summary>
public sealed record WaitingPromptDto(
    Guid Id,
    string Text,
    bool HasAttachments);

/// <summary>
/// Pairs the prompts the agent is waiting on with preview descriptors. The two lists are separate
/// and nothing here links a preview to a prompt by index or id, so callers should not assume they
/// have equal length or matching order. An empty Prompts list is a valid value that carries no
/// waiting prompts.
/// </summary>
public sealed record WaitingPromptList(
    IReadOnlyList<WaitingPromptDto> Prompts,
    IReadOnlyList<PreviewDescriptorDto> Previews);

/// <summary>
/// Answer storage result: the delivery row and its attachments.
/// </summary>
public sealed record InputResult(
    InputDeliveryRowDto Input,
    IReadOnlyList<InputAttachmentRowDto> Attachments);
