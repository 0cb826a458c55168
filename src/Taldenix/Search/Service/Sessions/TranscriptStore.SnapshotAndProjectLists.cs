/*
 * Reads session and project data without change tracking, so none of the loaded rows are tracked
 * for saving. Each public method takes a Call from acquire(), runs a local ReadAsync with it, and
 * disposes the Call once that read finishes. Lists are sorted by Position and then by Id.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<ContextSnapshots> GetContextSnapshotsAsync(
        OwnerArguments args)
    {
        async Task<ContextSnapshots> ReadAsync(Call call)
        {
            SessionRow? conversation = await call.Sessions.AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.Id == args.OwnerId,
                    call.Token)
                .ConfigureAwait(false);
            // An unknown conversation raises not-found before any context rows are read. A
            // conversation with no context rows instead returns an empty list.
            if (conversation is null)
                throw Fail.NotFound("The conversation does not exist.");

            List<ExecutionContextRow> rows = await call.Set<ExecutionContextRow>()
                .AsNoTracking()
                .Where(row => row.OwnerId == args.OwnerId)
                .OrderBy(row => row.Sequence)
                .ToListAsync(call.Token)
                .ConfigureAwait(false);
            return new ContextSnapshots(
                RowMap.Dtos<ExecutionContextRowDto>(rows),
                conversation.CurrentContextId);
        }

        using Call o = acquire();
        // The read is awaited inside the using scope, so the Call stays open until the queries
        // complete.
        return await ReadAsync(o).ConfigureAwait(false);
    }

    public async Task<ProjectList> ListProjectsAsync(
        ListProjectsArguments args)
    {
        async Task<ProjectList> ReadAsync(Call call)
        {
            IQueryable<ProjectRow> query = call.Projects.AsNoTracking();
            // Archived projects are left out unless ShowArchived is set.
            if (!args.ShowArchived)
                query = query.Where(row => !row.Archived);
            List<ProjectRow> rows = await query
                .OrderBy(row => row.Position)
                .ThenBy(row => row.Id)
                .ToListAsync(call.Token)
                .ConfigureAwait(false);

            // Maps each ProjectId to the one session of kind 2 that has no SourceSessionId.
            // ToDictionaryAsync throws if two such sessions share a ProjectId.
            Dictionary<Guid, Guid> sessions = await call.Sessions
                .AsNoTracking()
                .Where(row => row.Kind == 2 &&
                    row.SourceSessionId == null)
                .ToDictionaryAsync(
                    row => row.ProjectId,
                    row => row.Id,
                    call.Token)
                .ConfigureAwait(false);
            List<ProjectWithSession> api = new();
            api.AddRange(rows.Select(row => new ProjectWithSession(
                row.Id,
                row.Name,
                row.AppearanceName,
                row.Path,
                row.Position,
                row.Archived,
                row.Uri,
                sessions.GetValueOrDefault(row.Id))));
            return new ProjectList(new EquatableList<ProjectWithSession>(api));
        }

        using Call o = acquire();
        return await ReadAsync(o).ConfigureAwait(false);
    }

    public async Task<SessionList> ListSessionsAsync(
        ListSessionsArguments args)
    {
        async Task<SessionList> ReadAsync(Call call)
        {
            IQueryable<SessionRow> query = call.Sessions.AsNoTracking()
                .Where(row =>
                    row.ProjectId == args.ProjectId &&
                    (args.Kind == null || row.Kind == args.Kind));
            if (!args.ShowArchived)
                query = query.Where(row => !row.Archived);
            List<SessionRow> rows = await query
                .OrderBy(row => row.Position)
                .ThenBy(row => row.Id)
                .ToListAsync(call.Token)
                .ConfigureAwait(false);
            return new SessionList(
                await StoredAsync(call, rows).ConfigureAwait(false));
        }

        using Call o = acquire();
        return await ReadAsync(o).ConfigureAwait(false);
    }
}
