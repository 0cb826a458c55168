using System;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>
/// Parameters for reading ask-human threads — a session's, a single question's, or a run's.
/// </summary>
public sealed record HumanReadArguments(
    Guid? SessionId,
    Guid? QuestionId,
    Guid? RunId,
    string? InvocationId,
    Guid? RelatedQuestionId);
