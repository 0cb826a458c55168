/*
 * Read-only queries over session data, each using the entity sets and cancellation token supplied
 * by the Call and querying without change tracking. Results are wrapped in contract list or DTO
 * types. Methods that return several rows order them by Id, so callers get a stable order.
 * ReadSessionByResumeAsync loads in steps: the session, then its project, then the row passed
 * through StoredAsync.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    /// <summary>Reads the identifiers of resume rows that still have a session row.</summary>
    public async Task<IdList> ReadIdsAsync(Call call, IdArguments args)
    {
        // The inner join keeps only resume rows whose Id matches a session Id; for example, resume
        // Ids 1, 2 and 5 with sessions 2 and 5 yield [2, 5].
        var ids = await call.Set<SessionResumeRow>().AsNoTracking()
            .Join(call.Sessions, resume => resume.Id, session => session.Id, static (resume, session) =>
                new { resume, session })
            .OrderBy(item => item.resume.Id)
            .Select(item => item.resume.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new IdList(ids);
    }

    /// <summary>Reads one session together with its project row.</summary>
    public async Task<SessionWithProject> ReadSessionByResumeAsync(Call call, IdArguments args)
    {
        // SingleOrDefaultAsync returns null when no session has this Id and throws if more than
        // one does.
        var row = await call.Sessions.AsNoTracking().SingleOrDefaultAsync(item => item.Id == args.Id, call.Token)
            .ConfigureAwait(false);
        // A missing session yields both parts null instead of an error.
        if (row == null)
            return new SessionWithProject(null, null);
        // SingleAsync throws if the session's ProjectId has no project row, so a dangling
        // reference surfaces as an exception rather than a null project.
        var project = await call.Set<ProjectRow>().AsNoTracking()
            .SingleAsync(item => item.Id == row.ProjectId, call.Token)
            .ConfigureAwait(false);
        // StoredAsync takes a list of rows, so a one-element array is passed and its first result
        // taken.
        var session = (await StoredAsync(call, [row]).ConfigureAwait(false))[0];
        return new SessionWithProject(session, RowMap.Dto<ProjectRowDto>(project));
    }

    /// <summary>Reads lifecycle and project-stop ownership columns from the session row.</summary>
    public async Task<LifecycleDto?> ReadLifecycleAsync(Call call, OwnerArguments args)
    {
        // Only the needed columns are selected in the query, so the full row is not loaded; the
        // result is null when no session matches.
        return await call.Sessions.AsNoTracking()
            .Where(row => row.Id == args.OwnerId)
            .Select(row => new LifecycleDto(row.Id, row.Status, row.LifecycleRevision)
            {
                ProjectStopOwnerId = row.ProjectStopOwnerId
            })
            .SingleOrDefaultAsync(call.Token)
            .ConfigureAwait(false);
    }

    /// <summary>Reads the tool projections of one session.</summary>
    public async Task<ProjectionList> ReadToolProjectionsAsync(Call call, IdArguments args)
    {
        // A session with no projections yields an empty list.
        var rows = await call.Set<ToolProjectionRow>().AsNoTracking()
            .Where(row => row.SessionId == args.Id)
            .OrderBy(row => row.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ProjectionList(rows.Select(RowMap.Dto<ToolProjectionRowDto>).ToArray());
    }

    /// <summary>Reads the requested tool projections.</summary>
    public async Task<ProjectionList> ReadToolProjectionsForAsync(Call call, IdsArguments args)
    {
        // Ids with no matching row are simply absent from the result, and a repeated id still
        // returns its row once.
        var rows = await call.Set<ToolProjectionRow>().AsNoTracking()
            .Where(row => args.Ids.Contains(row.Id))
            .OrderBy(row => row.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new ProjectionList(rows.Select(RowMap.Dto<ToolProjectionRowDto>).ToArray());
    }

    /// <summary>Reads attention event rows.</summary>
    public async Task<AttentionList> ReadAttentionAsync(Call call, AttentionArguments args)
    {
        // Only the four fields AttentionDto needs are selected.
        var rows = await call.Set<AttentionEventRow>().AsNoTracking()
            .Where(row => row.Id == ((args.Claim?.SessionId) ?? Guid.Empty))
            .OrderBy(row => row.Id)
            .Select(row => new AttentionDto(row.Id, row.ReasonKind, row.ProjectId, row.ChatSourceId))
            .ToListAsync(call.Token)
            .ConfigureAwait(false);
        return new AttentionList(rows);
    }
}
