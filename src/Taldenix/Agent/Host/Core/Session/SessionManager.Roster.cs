using Taldenix.Agent.Host.Core.Projects;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

// The manager's roster shape, its primary-directory and repository rules and its cancellation observer (moved here
// from SessionManager.21, .11 and .14): SessionsJson, SessionModels and WorkerCancellation name them,
// and they need none of the manager's state.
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
    /// <summary>The repository a path is in: the nearest folder at or above it that has a Git
    /// directory, or null when there is none.</summary>
    internal static string? RepositoryRoot(string path)
    {
        for (var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); folder is not null;
             folder = Path.GetDirectoryName(folder))
            if (GitCommonDirectories.DirectoryOf(folder) is not null) return folder;
        return null;
    }

    internal static string EffectivePrimary(StoredSession session, Project project) => session.PrimaryDirectory is { } primary &&
        (project.Directories.Contains(primary, StringComparer.Ordinal) ||
         session.Directories.Contains(primary, StringComparer.Ordinal))
        ? primary : project.WorkingDirectory;

    /// <summary>
    /// This swallows and logs the failure, so a faulting cancellation callback cannot break
    /// shutdown or fencing.
    /// </summary>
    internal static async Task ObserveCancellationAsync(Task cancellation)
    {
        try { await cancellation.ConfigureAwait(false); }
        catch (Exception error)
        {
            Log.Error(error, "Session cancellation callback failed");
        }
    }
}
