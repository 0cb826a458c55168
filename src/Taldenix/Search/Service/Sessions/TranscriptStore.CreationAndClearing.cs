/*
 * Creates sessions and execution contexts and clears a session's history, each through a Call that
 * supplies the data sets, account, cancellation token and save. Each method first reads the parent
 * project or session, stages new or changed rows, saves once and returns a DTO mapped from the
 * entity. Clearing deletes nothing: it moves the history start past the current head and records
 * the highest context sequence.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static async Task<StoredSessionDto> CreateSessionCoreAsync(CreateSessionArguments args, Call call)
    {
        // Read untracked since the project is only checked; a missing project throws NotFound and
        // an archived one is rejected.
        ProjectRow project = await call.Projects.AsNoTracking()
            .FirstOrDefaultAsync(row => row.Id == args.ProjectId, call.Token)
            .ConfigureAwait(false) ?? throw Fail.NotFound($"Project {args.ProjectId} does not exist.");
        if (project.Archived) throw Fail.Invalid("Cannot create a session in an archived project.");
        SessionRow entity = RowMap.Entity<SessionRow>(args.Session);
        entity.AccountKey = call.Account;
        entity.ProjectId = args.ProjectId;
        // Position is computed only among sessions of the same project.
        entity.Position = await TopPositionAsync(call.Sessions.Where(row => row.ProjectId == args.ProjectId), Guid.Empty, call.Token).ConfigureAwait(false);
        call.Set<SessionRow>().Add(entity);
        // The usage summary row is staged with the session so the single SaveAsync writes both.
        call.Set<UsageSummaryRow>().Add(ZeroSummary(entity));
        await call.SaveAsync().ConfigureAwait(false);
        // A new session is returned with an empty turn list.
        return new StoredSessionDto(RowMap.Dto<SessionRowDto>(entity), Array.Empty<WorkerTurnRowDto>());
    }

    private static async Task<ExecutionContextRowDto> CreateContextCoreAsync(CreateContextArguments args, Call call)
    {
        bool exists = await call.Sessions.AnyAsync(row => row.Id == args.OwnerId, call.Token).ConfigureAwait(false);
        if (!exists) throw Fail.NotFound($"Conversation {args.OwnerId} does not exist.");
        // Sequence is the owner's highest plus one; with no contexts the null falls back to -1, so
        // the first gets 0, and 0,1,2 gives 3.
        long next = await call.Set<ExecutionContextRow>().Where(row => row.OwnerId == args.OwnerId)
            .MaxAsync(row => (long?)row.Sequence, call.Token).ConfigureAwait(false) ?? -1L;
        ExecutionContextRow entity = new ExecutionContextRow { Id = Guid.NewGuid(), OwnerId = args.OwnerId, Sequence = next + 1L, Configuration = args.Configuration, ConfigurationFormatVersion = args.ConfigurationFormatVersion };
        call.Set<ExecutionContextRow>().Add(entity);
        await call.SaveAsync().ConfigureAwait(false);
        return RowMap.Dto<ExecutionContextRowDto>(entity);
    }

    private static async Task<SessionRowDto> ClearHistoryCoreAsync(ClearHistoryArguments args, Call call)
    {
        // A null notice means no notice node; an empty or whitespace-only one throws.
        if (args.Notice != null && string.IsNullOrWhiteSpace(args.Notice)) throw Fail.Invalid("A clear notice cannot be blank.");
        SessionRow row = await call.OwnerAsync(args.OwnerId, "The conversation does not exist.").ConfigureAwait(false);
        PathHead? previous = await HeadAsync(call, args.OwnerId).ConfigureAwait(false);
        // A head at position 7 gives a start of 8; with no head the start stays as it was, and
        // overflow throws.
        if (previous != null) row.HistoryStart = checked(previous.Position + 1);
        long? context = await Contexts(call).AsNoTracking().Where(row => row.OwnerId == args.OwnerId).MaxAsync(row => (long?)row.Sequence, call.Token).ConfigureAwait(false);
        // With no contexts the previous cleared sequence is kept.
        if (context.HasValue) row.ClearedContextSequence = context.Value;
        row.CurrentContextId = null;
        row.ContextSelectionRevision = checked(row.ContextSelectionRevision + 1L);
        if (args.Notice != null) await AppendNodeAsync(call, row, new HistoryNodeRow { Id = Guid.NewGuid(), Role = "notice", Text = args.Notice }).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return RowMap.Dto<SessionRowDto>(row);
    }
}
