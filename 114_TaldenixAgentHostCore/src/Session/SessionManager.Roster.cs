using Taldenix.Agent.Host.Core.Projects;

namespace Taldenix.Agent.Host.Core.Session;

// The manager's roster shape and its primary-directory rule (moved here from SessionManager.21 and
// .11): SessionsJson and SessionModels name them, and they need none of the manager's state.
public sealed partial class SessionManager
{
    internal sealed record RosterData(
        Project[] Projects,
        StoredSession[] Sessions,
        Dictionary<Guid, StoredPromptQueueSnapshot> Queues);

    // The Project working directory sessions start in by default: a session's own primary
    // when it has one that is still an entry, otherwise the project's. The session record
    // is the member's own configuration; the active workspace is where work actually runs
    // and the two differ while a change is being applied.
    internal static string EffectivePrimary(StoredSession session, Project project) => session.PrimaryDirectory is { } primary &&
        (project.Directories.Contains(primary, StringComparer.Ordinal) ||
         session.Directories.Contains(primary, StringComparer.Ordinal))
        ? primary : project.WorkingDirectory;
}
