namespace Taldenix.Todo;

/// <summary>Everything a TasksView renders from a selected session.</summary>
/// <param name="Title">The pane title.</param>
/// <param name="Owner">The selected session's owner, or null.</param>
/// <param name="Message">The empty or unavailable state, or null.</param>
/// <param name="Open">The orchestrator's open tasks.</param>
/// <param name="Done">The orchestrator's finished tasks.</param>
/// <param name="Workers">Each worker with its tasks.</param>
public sealed record TasksShown(
    string Title,
    TasksOwner? Owner,
    string? Message,
    IReadOnlyList<TodoItem> Open,
    IReadOnlyList<TodoItem> Done,
    IReadOnlyList<WorkerTasks> Workers);

/// <summary>The selected session's owner and its task counts.</summary>
public sealed record TasksOwner(Guid Id, Guid ProjectId, string Name, bool IsWorker, string Counts);

/// <summary>One worker's heading, progress and tasks.</summary>
public sealed record WorkerTasks(Guid Id, string Name, string Progress, IReadOnlyList<TodoItem> Tasks);
