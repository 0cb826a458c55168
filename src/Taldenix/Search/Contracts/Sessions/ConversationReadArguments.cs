using System;
using System.Collections.Generic;

namespace Taldenix.Search.Contracts.Sessions;

/// <summary>Parameters for reading transcript-derived conversation views.</summary>
public sealed record ConversationReadArguments(
    Guid? QuestionId,
    long? DueTicks,
    IReadOnlyList<Guid> OwnerIds,
    Guid? SenderId,
    Guid? RunId,
    string? InvocationId,
    IReadOnlyList<Guid> ParticipantIds);
