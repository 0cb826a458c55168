/*
 * Records describe a background worker's saved state: its settings and status, plus an ordered
 * list of turns that each carry their own outcome. The worker's start time, end time and outcome
 * are read from the last turn, and its active time is totalled over all turns.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

public sealed record BackgroundWorkerSnapshot(Guid Id, Guid ProjectId, Guid OriginatingSessionId, string OwnerPluginId,
    string Task, string Name, string Instructions, ModelSelection Model, FileScopeSnapshot Files, ExecutionPolicy Policy,
    SessionStatus Status, long Revision, DateTimeOffset Created, IReadOnlyList<BackgroundWorkerTurn> Turns,
    SessionRuntimeSnapshot Runtime, WorkerWorkspaceSnapshot Workspace,
    [property: JsonConverter(typeof(KebabCaseEnumConverter<WorkerOutcomeDelivery>))]
    WorkerOutcomeDelivery OutcomeDelivery, string? Diagnostic = null)
{
    public bool Archived { get; init; }

    /// <summary>
    /// Adds the tick counts of every turn, so turns of 2s and 3s give 5s. An empty list gives zero.
    /// </summary>
    public TimeSpan ActiveTime => TimeSpan.FromTicks(Turns.Sum(turn => turn.ActiveTime.Ticks));

    /// <summary>
    /// Turns must hold at least one turn. On an empty list this index throws, and so do Started,
    /// Ended and Outcome.
    /// </summary>
    public BackgroundWorkerTurn CurrentTurn => Turns[^1];

    public DateTimeOffset? Started => CurrentTurn.Started;

    public DateTimeOffset? Ended => CurrentTurn.Ended;

    public BackgroundWorkerOutcome Outcome => CurrentTurn.Outcome;
}

public sealed record BackgroundWorkerTurn(Guid ResponseId, long Number, string Prompt, DateTimeOffset Created,
    DateTimeOffset? Started, DateTimeOffset? Ended, BackgroundWorkerOutcome Outcome, TimeSpan ActiveTime = default);

public sealed record BackgroundWorkerOutcome(Guid ResponseId, InputRunOutcome State, string Response,
    string? Diagnostic = null);
