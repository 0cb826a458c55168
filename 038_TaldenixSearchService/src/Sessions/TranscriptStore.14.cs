using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<StoredSessionDto> CreateWorkerAsync(
        Call call,
        CreateWorkerArguments args)
    {
        SessionRow origin = await call.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.Id == args.Worker.OriginatingSessionId,
                call.Token).ConfigureAwait(false)
            ?? throw Fail.NotFound(
                "The worker's originating session does not exist.");
        // An archived session, or a project that is missing or archived, both reject creation; the
        // project lookup also filters by archive state.
        if (origin.Archived
            || !await call.Projects.AnyAsync(
                row => row.Id == origin.ProjectId && !row.Archived,
                call.Token).ConfigureAwait(false))
        {
            throw Fail.Invalid(
                "Cannot create a worker for an archived conversation.");
        }

        WorkerOwnerVersionDto? version = args.ExpectedOwner;
        // Concurrency is checked only when the caller supplies an expected owner version; with no
        // version, the worker is created against whatever configuration is current.
        if (version != null && (origin.Revision != version.SessionRevision
            || !await call.Projects.AnyAsync(
                row => row.Id == origin.ProjectId
                    && row.Revision == version.ProjectRevision,
                call.Token).ConfigureAwait(false)))
        {
            throw Fail.Concurrency(
                "The origin configuration changed during worker admission.");
        }

        SessionRow session = RowMap.Entity<SessionRow>(args.Worker);
        session.AccountKey = call.Account;
        session.ProjectId = origin.ProjectId;
        // The number comes from a database sequence, not from the rows, so concurrent worker
        // creations never read the same maximum and collide.
        session.WorkerSequence = await call.Data.Database.SqlQueryRaw<long>(
                "SELECT nextval('memory.worker_sequence') AS \"Value\"")
            .SingleAsync(call.Token)
            .ConfigureAwait(false);
        WorkerTurnRow firstTurn = RowMap.Entity<WorkerTurnRow>(
            args.FirstTurn with { WorkerId = session.Id });
        call.Set<SessionRow>().Add(session);
        call.Set<WorkerTurnRow>().Add(firstTurn);
        call.Set<WorkerTurnPreviewLinkRow>().AddRange(args.Links
            .Select(link => new WorkerTurnPreviewLinkRow
            {
                WorkerId = link.WorkerId,
                TurnId = link.TurnId,
                ToolCallId = link.ToolCallId.Trim(),
                PreviewId = link.PreviewId,
                Ordinal = link.Ordinal
            }));
        call.Set<UsageSummaryRow>().Add(ZeroSummary(session));
        // The first save must come before link grants, because the grants refer to the new session
        // and its links, which have to exist first.
        await call.SaveAsync().ConfigureAwait(false);
        await GrantLinksAsync(
                call,
                session.Id,
                [.. args.Links.Select(link => link.PreviewId)])
            .ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return new StoredSessionDto(
            RowMap.Dto<SessionRowDto>(session),
            [RowMap.Dto<WorkerTurnRowDto>(firstTurn)]);
    }

    public async Task<DeleteProgress> DeleteSessionsAsync(
        Call call,
        OwnerChangeArguments args)
    {
        // Pending owner changes are applied before the session ids are read, so the deletion batch
        // sees their result.
        if (args.Decided != null)
        {
            await ApplyChangesAsync(call, args.Decided)
                .ConfigureAwait(false);
        }

        Guid[] ids = [.. await call.Sessions
            .Where(row => row.ProjectId == args.Id)
            .Select(row => row.Id)
            .ToListAsync(call.Token)
            .ConfigureAwait(false)];
        // Deletion proceeds in steps of DeleteBatchNodes; the returned progress tells the caller
        // whether more remains.
        return await DeleteStepAsync(call, ids, DeleteBatchNodes, args.Id)
            .ConfigureAwait(false);
    }
}
