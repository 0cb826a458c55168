using Taldenix.Agent.Sdk;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The roster writes and lists of the Memory session store for this entity model: session
/// metadata, workspace state and lifecycle, project and session order, the active sessions, the
/// conversation peers and the background workers (the other versions' handlers stand in
/// TranscriptStore.SessionsAndProjects.cs and TranscriptStore.SnapshotAndProjectLists.cs).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>
    /// The session's metadata at the revision the caller read; a change to what the caller sees
    /// moves the revision, a save of the same metadata keeps it.
    /// </summary>
    private static async Task<StoredSessionDto> SaveSessionAsync(Call call, SaveArguments<SessionRowDto> args)
    {
        SessionRowDto session = args.Row;
        SessionRow row = await call.OwnerAsync(session.Id, $"Session {session.Id} does not exist.").ConfigureAwait(false);
        if (row.Revision != session.Revision)
            throw Fail.Concurrency("The session metadata changed.");
        if (row.Title != session.Title || row.Model != session.Model || row.Grants != session.Grants || row.ReadGrants != session.ReadGrants
            || row.Mode != session.Mode || row.AllowRuntimeBackgroundWork != session.AllowRuntimeBackgroundWork
            || row.PrimaryDirectory != session.PrimaryDirectory || row.CreatedWorkspaces != session.CreatedWorkspaces || row.Focus != session.Focus)
            row.Revision = checked(row.Revision + 1);
        (row.Title, row.Focus, row.Updated, row.Model, row.Grants, row.ReadGrants) = (session.Title, session.Focus, session.Updated, session.Model, session.Grants, session.ReadGrants);
        (row.CreatedWorkspaces, row.Mode, row.AllowRuntimeBackgroundWork, row.PrimaryDirectory) =
            (session.CreatedWorkspaces, session.Mode, session.AllowRuntimeBackgroundWork, session.PrimaryDirectory);
        await call.SaveAsync().ConfigureAwait(false);
        return (await StoredAsync(call, [row]).ConfigureAwait(false))[0];
    }

    /// <summary>The session's workspace block and error; a repeat of the stored state writes nothing.</summary>
    private static async Task<StoredSessionDto> SetSessionWorkspaceStateAsync(Call call, WorkspaceStateArguments args)
    {
        SessionRow row = await call.OwnerAsync(args.SessionId, $"Session {args.SessionId} does not exist.").ConfigureAwait(false);
        if (row.WorkspaceBlocked != args.Blocked || row.WorkspaceError != args.WorkspaceError)
        {
            (row.WorkspaceBlocked, row.WorkspaceError, row.Updated) = (args.Blocked, args.WorkspaceError, DateTimeOffset.UtcNow.UtcTicks);
            row.Revision = checked(row.Revision + 1);
            await call.SaveAsync().ConfigureAwait(false);
        }
        return (await StoredAsync(call, [row]).ConfigureAwait(false))[0];
    }

    /// <summary>
    /// The session's lifecycle at the lifecycle revision the caller read. The stop owner is kept
    /// only for a project session being stopped; a write that changes nothing keeps the revision.
    /// </summary>
    private static async Task<LifecycleDto> SetSessionLifecycleAsync(Call call, LifecycleDto args)
    {
        SessionRow row = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        if (row.LifecycleRevision != args.Revision)
            throw Fail.Concurrency("The session status changed before the write committed.");
        Guid? stopOwner = row.Kind == ProjectKind && args.Status == (int)SessionStatus.Stopped ? args.ProjectStopOwnerId : null;
        if (row.Status != args.Status || row.ProjectStopOwnerId != stopOwner)
        {
            (row.Status, row.ProjectStopOwnerId) = (args.Status, stopOwner);
            row.LifecycleRevision = checked(row.LifecycleRevision + 1);
            await call.SaveAsync().ConfigureAwait(false);
        }
        return new LifecycleDto(row.Id, row.Status, row.LifecycleRevision) { ProjectStopOwnerId = row.ProjectStopOwnerId };
    }

    /// <summary>Moves an unarchived project to the position asked, clamped to the list; any other id is not applied.</summary>
    private static async Task<ReorderResult> ReorderProjectAsync(Call call, ReorderArguments args)
    {
        List<ProjectRow> active = await call.Projects.Where(row => !row.Archived).OrderBy(row => row.Position).ThenBy(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false);
        ReorderResult result = Reorder(active, active.Find(row => row.Id == args.Id), args.Position, row => row.Position, (row, value) => row.Position = value);
        await call.SaveAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Moves an unarchived session among the unarchived sessions of its project; a session of an
    /// archived project, or an archived one, is not applied.
    /// </summary>
    private static async Task<ReorderResult> ReorderSessionAsync(Call call, ReorderArguments args)
    {
        Guid? project = await call.Sessions.Where(row => row.Id == args.Id).Select(row => (Guid?)row.ProjectId).SingleOrDefaultAsync(call.Token).ConfigureAwait(false);
        if (project is null || !await call.Projects.AnyAsync(row => row.Id == project && !row.Archived, call.Token).ConfigureAwait(false))
            return new ReorderResult(false, 0);
        List<SessionRow> active = await call.Sessions.Where(row => row.ProjectId == project && !row.Archived).OrderBy(row => row.Position).ThenBy(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false);
        ReorderResult result = Reorder(active, active.Find(row => row.Id == args.Id), args.Position, row => row.Position, (row, value) => row.Position = value);
        await call.SaveAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>The unarchived sessions of unarchived projects, in id order.</summary>
    private static async Task<SessionList> ListActiveSessionsAsync(Call call, NoArguments _) =>
        new(await StoredAsync(call, await call.Sessions.AsNoTracking()
            .Where(row => !row.Archived && call.Projects.Any(project => project.Id == row.ProjectId && !project.Archived))
            .OrderBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false));

    /// <summary>
    /// Every session but workers, in project and session order, archived ones on request: its
    /// focus, its status code and whether a question it asked waits for a reply.
    /// </summary>
    private static async Task<PeerList> ReadPeersAsync(Call call, ReadPeersArguments args) =>
        new(await (from session in call.Sessions.AsNoTracking()
                   join project in call.Projects.AsNoTracking() on session.ProjectId equals project.Id
                   where session.Kind != WorkerKind && (args.ShowArchived || (!session.Archived && !project.Archived))
                   orderby project.Position, project.Id, session.Position, session.Id
                   select new PeerRowDto(session.Id, session.ProjectId, session.Title, session.Focus, session.Archived || project.Archived,
                       session.Status,
                       call.Set<ConversationMessageRow>().Any(row => row.SenderId == session.Id && row.WaitForReply && row.QuestionState == QuestionOpen)))
            .ToListAsync(call.Token).ConfigureAwait(false));

    /// <summary>
    /// The account's workers, of one plugin, one originating session and the statuses named when
    /// given, newest first.
    /// </summary>
    private static async Task<SessionList> ListWorkersAsync(Call call, ListWorkersArguments args)
    {
        IQueryable<SessionRow> workers = call.Sessions.AsNoTracking().Where(row => row.Kind == WorkerKind);
        if (args.PluginId is { } plugin)
            workers = workers.Where(row => row.OwnerPluginId == plugin);
        if (args.OriginatingSessionId is { } origin)
            workers = workers.Where(row => row.OriginatingSessionId == origin);
        if (args.Statuses is { } statuses)
            workers = workers.Where(row => statuses.Contains(row.Status));
        return new(await StoredAsync(call, await workers.OrderByDescending(row => row.WorkerSequence).ThenByDescending(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false));
    }
}
