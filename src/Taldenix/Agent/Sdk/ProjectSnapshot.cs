namespace Taldenix.Agent.Sdk;

/// <summary>
/// Snapshot of a Project entity.
/// </summary>
/// <param name="Id">Project primary key.</param>
/// <param name="Name">Project display name.</param>
/// <param name="WorkingDirectory">
/// Root directory the runtime uses for tool invocations and git operations.
/// </param>
/// <param name="GrantedDirectories">Additional directories the agent may read and write.</param>
/// <param name="Instructions">
/// Project-level instructions included in every system prompt in this project.
/// </param>
/// <param name="DefaultModel">Default AI model selection for new sessions.</param>
/// <param name="FilePermission">Default write permission for this project.</param>
/// <param name="Archived"><c>true</c> when the project has been archived.</param>
/// <param name="Revision">Optimistic-concurrency revision number.</param>
public sealed record ProjectSnapshot(
    Guid Id,
    string Name,
    string WorkingDirectory,
    IReadOnlyList<string> GrantedDirectories,
    string Instructions,
    ModelSelection DefaultModel,
    PermissionMode FilePermission,
    bool Archived,
    long Revision)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate read-only directories
    /// without a null check when the initializer is omitted.
    /// </summary>
    public IReadOnlyList<string> ReadDirectories { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Left at Guid.Empty when not set by the initializer.
    /// </summary>
    public Guid SessionId { get; init; }
    public string? AgentName { get; init; }
    public string? Icon { get; init; }
    public string? Color { get; init; }
    /// <summary>
    /// Sort key for ordering projects; defaults to zero when not set.
    /// </summary>
    public long Position { get; init; }
    /// <summary>
    /// Count of active sessions; defaults to zero when not set, as does the unread count below.
    /// </summary>
    public int WorkingSessionCount { get; init; }
    public int UnreadSessionCount { get; init; }
}
