/*
 * Immutable parameter records for protocol messages covering human questions, model context,
 * workspace and worktree startup, session paths and background resources; being records, each
 * compares by value.
 */
using System;
using System.Text.Json;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>
/// Payload stays an unparsed JsonElement.
/// </summary>
public sealed record AskHumanParams(ConversationCommandSource Source, JsonElement Payload, Guid? RelatedQuestionId);
public sealed record CloseHumanQuestionParams(Guid QuestionId, HumanQuestionOutcome Outcome);
public sealed record ModelContextParams(ConversationOwner Owner, Guid ContextId);
public sealed record StartWorkspaceParams(Guid SessionId, string? Branch, string? SourceRef);
/// <summary>
/// Repository is the only required string here.
/// </summary>
public sealed record StartWorktreeParams(Guid SessionId, string? Branch, string Repository, string? SourceRef);
public sealed record SessionPathParams(Guid SessionId, string Path);
public sealed record RepairWorkspaceParams(Guid SessionId, string Path);
/// <summary>
/// SessionId may be null.
/// </summary>
public sealed record BackgroundSessionParams(Guid? SessionId);
public sealed record BackgroundKeyParams(BackgroundResourceKey Key);
