using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Taldenix.Common.Markdown;
using LiveMarkdown.Avalonia;

namespace Taldenix.Agent.Common.UI.Transcript;

/// <param name="Markdown">builds a markdown view for a role (the transcript supplies the throttle)</param>
/// <param name="Images">previously fetched image previews keyed by id</param>
/// <param name="Links">the workspace's link policy; null leaves citation-style links inert</param>
/// <param name="OpenLink">opens a clicked link under a specific visual root (the transcript names it)</param>
/// <param name="Save">saves preview bytes (image viewer, payload copy)</param>
/// <param name="Warn">a transient transcript warning, for failures the panel reports itself</param>
public sealed record TranscriptContext(
    Func<string, bool, ITranscriptMarkdown> Markdown,
    AttachmentPreviewImages Images, IMarkdownLinkSource? Links,
    Func<string, Control, Task> OpenLink,
    Func<string, ReadOnlyMemory<byte>, Task> Save, Func<string, Task> Warn);

/// <param name="Edit">forks at a sent prompt's turn, its text into the new session's input box</param>
/// <param name="Steer">moves a queued message to the front of the queue (the host decides whether to interrupt)</param>
/// <param name="Remove">abandons a queued message</param>
/// <param name="BeginEdit">reserves a queued message for editing without dequeuing it</param>
/// <param name="SaveEdit">replaces a reserved queued message's body and attachments</param>
/// <param name="CancelEdit">releases a reserved queued message's reservation</param>
/// <param name="ConfirmDiscard">asks whether to discard the message being composed; false keeps it</param>
public sealed record TranscriptActions(
    Func<Guid, Task> Edit, Func<Guid, Task> Steer, Func<Guid, Task> Remove,
    Func<Guid, Task<QueueBegin>> BeginEdit,
    Func<Guid, object?, string, IReadOnlyList<int>, Task<QueueSaveStatus>> SaveEdit,
    Func<Guid, object?, Task> CancelEdit,
    Func<bool, Task<bool>>? ConfirmDiscard = null);
