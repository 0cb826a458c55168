/*
 * Immutable positional records that each bundle the arguments of one call, such as a project,
 * session or worker id, a prompt, or list filters, and compare by value.
 */
using System;
using System.Collections.Generic;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

public sealed record ProjectIdParams(Guid ProjectId);
public sealed record SessionIdParams(Guid SessionId);
/// <summary>
/// When AttachmentPaths is omitted it is null rather than an empty list.
/// </summary>
public sealed record WorkerContinueParams(Guid WorkerId, string Prompt, IReadOnlyList<string>? AttachmentPaths = null);
public sealed record WorkerIdParams(Guid WorkerId);
public sealed record OwnerParams(ConversationOwner Owner);
public sealed record ShowArchivedParams(bool ShowArchived);

/// <summary>
/// If only ProjectId is given, ShowArchived is false and Kind is null.
/// </summary>
public sealed record ListSessionsParams(
    Guid ProjectId,
    bool ShowArchived = false,
    ConversationKind? Kind = null);
public sealed record RequestParams<T>(T Request);
public sealed record EnqueuePromptParams(Guid SessionId, PromptInput Input);

public sealed record PrepareDraftParams(
    Guid SessionId,
    PreparedPrompt Prompt,
    long ExpectedDraftRevision);
