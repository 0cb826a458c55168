using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>
/// The account's projects and sessions as the Memory session store reads and creates them, for
/// this entity model (the other versions' handlers stand in TranscriptStore.SessionsAndProjects.cs and TranscriptStore.SnapshotAndProjectLists.cs).
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>A session of the account with its project; another account's, or none, answers no session.</summary>
    private static async Task<SessionWithProject> ReadSessionAsync(Call call, IdArguments args)
    {
        if (await call.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == args.Id, call.Token).ConfigureAwait(false) is not { } session)
            return new SessionWithProject(null!, null!);
        ProjectRow project = await call.Projects.AsNoTracking().SingleAsync(row => row.Id == session.ProjectId, call.Token).ConfigureAwait(false);
        return new SessionWithProject((await StoredAsync(call, [session]).ConfigureAwait(false))[0], RowMap.Dto<ProjectRowDto>(project));
    }

    /// <summary>Every session of the account, in id order.</summary>
    private static async Task<SessionList> ListAllSessionsAsync(Call call, NoArguments _) =>
        new(await StoredAsync(call, await call.Sessions.AsNoTracking().OrderBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false));

    /// <summary>The sessions of one project (of one kind when named), archived ones on request, in position order.</summary>
    private static async Task<SessionList> ListSessionsAsync(Call call, ListSessionsArguments args)
    {
        IQueryable<SessionRow> query = call.Sessions.AsNoTracking()
            .Where(row => row.ProjectId == args.ProjectId && (args.Kind == null || row.Kind == args.Kind));
        if (!args.ShowArchived)
            query = query.Where(row => !row.Archived);
        return new(await StoredAsync(call, await query.OrderBy(row => row.Position).ThenBy(row => row.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)).ConfigureAwait(false));
    }

    /// <summary>
    /// The account's projects, archived ones on request, in position order, each with its project
    /// session (the one of the project kind that no other session was forked from).
    /// </summary>
    private static async Task<ProjectList> ListProjectsAsync(Call call, ListProjectsArguments args)
    {
        IQueryable<ProjectRow> query = call.Projects.AsNoTracking();
        if (!args.ShowArchived)
            query = query.Where(row => !row.Archived);
        List<ProjectRow> rows = await query.OrderBy(row => row.Position).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        Dictionary<Guid, Guid> sessions = await call.Sessions.AsNoTracking().Where(row => row.Kind == ProjectKind && row.SourceSessionId == null)
            .ToDictionaryAsync(row => row.ProjectId, row => row.Id, call.Token).ConfigureAwait(false);
        return new([.. rows.Select(row => new ProjectWithSession(RowMap.Dto<ProjectRowDto>(row), sessions.GetValueOrDefault(row.Id)))]);
    }

    /// <summary>
    /// A project of the account at the top position, with its project session and that session's
    /// empty usage summary.
    /// </summary>
    private static async Task<ProjectRowDto> CreateProjectAsync(Call call, CreateProjectArguments args)
    {
        ProjectRow project = RowMap.Entity<ProjectRow>(args.Project);
        project.AccountKey = call.Account;
        project.Position = await TopPositionAsync(call.Projects, Guid.Empty, call.Token).ConfigureAwait(false);
        SessionRow session = RowMap.Entity<SessionRow>(args.Session);
        session.AccountKey = call.Account;
        call.Set<ProjectRow>().Add(project);
        call.Set<SessionRow>().Add(session);
        call.Set<UsageSummaryRow>().Add(ZeroSummary(session));
        await call.SaveAsync().ConfigureAwait(false);
        return RowMap.Dto<ProjectRowDto>(project);
    }

    /// <summary>The account's sessions marked for resume.</summary>
    private static async Task<IdList> ReadResumeSessionsAsync(Call call, NoArguments _) =>
        new(await call.Set<SessionResumeRow>().AsNoTracking().Where(row => call.Sessions.Any(session => session.Id == row.Id))
            .OrderBy(row => row.Id).Select(row => row.Id).ToArrayAsync(call.Token).ConfigureAwait(false));

    /// <summary>A session's lifecycle status, its revision and the session that asked its project to stop.</summary>
    private static async Task<LifecycleDto> ReadSessionLifecycleAsync(Call call, OwnerArguments args)
    {
        SessionRow session = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        return new LifecycleDto(session.Id, session.Status, session.LifecycleRevision) { ProjectStopOwnerId = session.ProjectStopOwnerId };
    }
}
