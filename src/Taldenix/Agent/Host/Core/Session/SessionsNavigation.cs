using System.Text.Json.Serialization;
using Taldenix.Agent.Host.Core.Projects;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// One project as the navigation shows it: its open conversations, its archived ones, the project
/// conversation and the background workers, with the project's attention and whether it works.
/// </summary>
public sealed record ProjectRoster(
    Project Project,
    IReadOnlyList<SessionRowView> Sessions,
    IReadOnlyList<SessionRowView> Archived,
    Attention Attention,
    bool Working)
{
    /// <summary>The project's own conversation, when it has one.</summary>
    public SessionRowView? Conversation { get; init; }

    public IReadOnlyList<SessionRowView> Workers { get; init; } = [];

    /// <summary>Every row that is not archived: the conversations, then the workers, then the project conversation.</summary>
    [JsonIgnore]
    public IEnumerable<SessionRowView> Rows => Conversation is { } conversation
        ? Sessions.Concat(Workers).Append(conversation)
        : Sessions.Concat(Workers);

    /// <summary>The workers started from the given conversation, in roster order.</summary>
    public IReadOnlyList<SessionRowView> WorkersOf(Guid? parentId) =>
        [.. Workers.Where(worker => worker.ParentId == parentId)];
}

/// <summary>
/// The sessions view the shell reads: every project's roster in order, the selection, and the
/// notices that belong to the selected session.
/// </summary>
public sealed record SessionsNavigation(
    IReadOnlyList<ProjectRoster> Projects,
    Guid? SelectedProjectId,
    Guid? SelectedSessionId,
    string? StoreError,
    string? RulesNotice)
{
    public static SessionsNavigation Empty { get; } = new([], null, null, null, null);

    public WorkStopView? WorkStop { get; init; }

    /// <summary>The session being opened, while an open is in flight.</summary>
    public Guid? OpeningSessionId { get; init; }

    public bool DataStorePaused { get; init; }

    [JsonIgnore]
    public ProjectRoster? SelectedProject => SelectedProjectId is { } id ? Roster(id) : null;

    /// <summary>How many rows, archived ones aside, hold output the user has not read.</summary>
    [JsonIgnore]
    public int UnreadCount => Projects.Sum(roster => roster.Rows.Count(row => row.Attention.HasUnread));

    /// <summary>The distinct agent names the projects carry, in project order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> AgentNames =>
        [.. Projects.Select(roster => roster.Project.AgentName).OfType<string>().Distinct(StringComparer.Ordinal)];

    public ProjectRoster? Roster(Guid projectId) =>
        Projects.FirstOrDefault(roster => roster.Project.Id == projectId);

    /// <summary>Finds a row by id among every project's rows, archived ones included.</summary>
    public SessionRowView? Row(Guid sessionId) =>
        Projects.SelectMany(roster => roster.Rows.Concat(roster.Archived)).FirstOrDefault(row => row.Id == sessionId);

    /// <summary>All projects when no agent is given, else the projects of that agent.</summary>
    public IReadOnlyList<ProjectRoster> ProjectsForAgent(string? agentName) => agentName is null
        ? Projects
        : [.. Projects.Where(roster => roster.Project.AgentName == agentName)];
}
