using System.Text.Json.Serialization;

namespace Taldenix.Goals;

/// <summary>
/// One owner's current goal, taken from the newest persisted goal message. This
/// class is this feature's own type; nothing from the host is imported for it.
/// </summary>
/// <param name="OwnerId">The feature thread that owns the coalescing key.</param>
/// <param name="OwnerKind">Which feature constructed the owner and decides the input presentation.</param>
/// <param name="ProjectId">The project the owner belongs to.</param>
/// <param name="ParentSessionId">The live agent session attached to the owner, if any.</param>
/// <param name="Objective">The objective line.</param>
/// <param name="CompletionConditions">The completion condition lines.</param>
/// <param name="State">Whether the attached worker considers the goal already met.</param>
/// <param name="Reason">The worker's already-met reason; empty while active.</param>
/// <param name="Evidence">Checked conditions.</param>
/// <param name="SetAt">The UTC set time.</param>
/// <param name="SetBy">Who replaced the goal last.</param>
/// <param name="GoalTurns">Goal-driven turns that actually reached the worker.</param>
/// <param name="WorkingSeconds">Active seconds since <see cref="SetAt"/>.</param>
/// <param name="LastChange">The newest set/replace/pause/resume/clear record.</param>
/// <param name="TickMinutes">The requested tick interval in minutes, or <c>null</c> when off.</param>
public sealed record GoalRecord(
    Guid OwnerId,
    GoalOwnerKind OwnerKind,
    Guid ProjectId,
    Guid? ParentSessionId,
    string? Objective,
    IReadOnlyList<string>? CompletionConditions,
    GoalState State,
    string? Reason,
    IReadOnlyList<string>? Evidence,
    DateTimeOffset SetAt,
    GoalSetter SetBy,
    int GoalTurns,
    double WorkingSeconds,
    GoalChange LastChange,
    int? TickMinutes)
{
    /// <summary>The project session that paused automation below a final goal.</summary>
    public Guid? PausedByProjectSessionId { get; init; }

    /// <summary>True while the goal is not met.</summary>
    [JsonIgnore]
    public bool Unfinished => State != GoalState.Met;
}
