/*
 * Declares immutable positional records that carry session attention, question, message, deadline
 * and worker-creation data, with no behaviour beyond their constructor values.
 */
using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

public sealed record AttentionArguments(Guid? SessionId, IReadOnlyList<string> HiddenPluginIds);

public sealed record AttentionDto(Guid SessionId, long Activity, bool OpenQuestion);

public sealed record AttentionList(IReadOnlyList<AttentionDto> Sessions);

public sealed record HumanQuestionList(IReadOnlyList<HumanQuestionRowDto> Questions);

public sealed record MessageList(IReadOnlyList<ConversationMessageRowDto> Messages);

public sealed record MessageResult(ConversationMessageRowDto Message);

public sealed record DeadlineResult(long? Deadline);

public sealed record ConversationContextRows(
	SessionRowDto Session,
	IReadOnlyList<ConversationMessageRowDto> OpenQuestions);

public sealed record WorkerOwnerVersionDto(long SessionRevision, long ProjectRevision);

/// <summary>
/// Record equality compares the Links list through the list's own Equals, which for arrays and
/// List&lt;T&gt; means the same instance rather than equal contents.
/// </summary>
public sealed record CreateWorkerArguments(
	SessionRowDto Worker,
	WorkerTurnRowDto FirstTurn,
	IReadOnlyList<WorkerTurnPreviewLinkRowDto> Links,
	WorkerOwnerVersionDto ExpectedOwner);
