/*
 * Holds three steps of the transcript store that each work through one Call, which supplies the
 * session, project and checkpoint sets, the cancellation token and SaveAsync. Session reordering
 * and project saving change tracked rows and then persist them with call.SaveAsync. Loading a
 * replacement only reads its checkpoints without tracking and maps them to DTOs.
 */
namespace Taldenix.Search.Service.Sessions;

using System.Data;
using System.Runtime.CompilerServices;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>Append-only conversation transcript and compression store.</summary>
internal sealed partial class TranscriptStore
{
    /// <summary>Reorders the live sessions of one live project.</summary>
    private async Task<ReorderResult> ReorderSessionsAsync(Call call, ReorderArguments args)
    {
        Guid? projectId = await call.Sessions.Where(row => row.Id == args.Id)
            .Select(row => row.ProjectId).FirstOrDefaultAsync(call.Token).ConfigureAwait(false);
        // A missing session, a session with no project, or an archived project all give a failed
        // result with no rows moved.
        if (projectId is not Guid scope || !await call.Projects.AnyAsync(
                row => row.Id == scope && !row.Archived, call.Token).ConfigureAwait(false))
        {
            return new ReorderResult(false, 0);
        }

        // Archived sessions are left out, so they keep their stored positions. Sorting by Id after
        // Position gives tied positions a stable order.
        List<SessionRow> rows = await call.Sessions.Where(row => row.ProjectId == scope && !row.Archived)
            .OrderBy(row => row.Position).ThenBy(row => row.Id).ToListAsync(call.Token).ConfigureAwait(false);
        SessionRow? subject = rows.Find(row => row.Id == args.Id);
        int position = args.Position;
        // The getter and setter let Reorder write new positions straight into the tracked rows,
        // which the next save persists.
        ReorderResult result = Reorder(rows, subject, position, row => row.Position,
            (row, value) => row.Position = value);
        await call.SaveAsync().ConfigureAwait(false);
        return result;
    }

    /// <summary>Loads a stored replacement and its checkpoint contents.</summary>
    private async Task<ReplacementDto> ReplacementAfterAsync(Call call, ContextReplacementRow row)
    {
        // SingleAsync throws if the original checkpoint is absent or matched more than once.
        ContextCheckpointRow original = await call.Set<ContextCheckpointRow>().AsNoTracking()
            .SingleAsync(checkpoint => checkpoint.Id == row.OriginalCheckpointId, call.Token).ConfigureAwait(false);
        // With no accepted checkpoint id, the DTO's accepted contents are null and only the
        // original is loaded.
        ContextCheckpointRow? accepted = row.AcceptedCheckpointId is Guid acceptedId
            ? await call.Set<ContextCheckpointRow>().AsNoTracking()
                .SingleAsync(checkpoint => checkpoint.Id == acceptedId, call.Token).ConfigureAwait(false) : null;
        ContextReplacementRowDto replacement = RowMap.Dto<ContextReplacementRowDto>(row);
        CheckpointResult stored = await CheckpointAsync(call, original).ConfigureAwait(false);
        return new ReplacementDto(replacement, stored,
            accepted is null ? null : await CheckpointAsync(call, accepted).ConfigureAwait(false));
    }

    /// <summary>Saves one project and returns it with its session.</summary>
    private async Task<ProjectWithSession> SaveWithSessionAsync(
        Call call,
        SaveArguments<ProjectRowDto> args)
    {
        // SingleAsync throws when no project has this id.
        ProjectRow existing = await call.Projects.SingleAsync(row => row.Id == args.RowId, call.Token).ConfigureAwait(false);
        // An archived project may only be saved by a patch that restores it; any other edit
        // must restore it first.
        if (existing.Archived && args.Patch.Archived != false)
        {
            throw new InvalidOperationException("an archived project must be restored before it is edited");
        }

        // Name uniqueness is checked unless the patch archives the project. For example, a patch
        // with Archived false on an archived project passes the first check and still has its name
        // checked.
        if (args.Patch.Archived != true &&
            await ProjectNameConflictsAsync(call.Projects, args.RowId, NullIfUnset(args.Patch.Name)).ConfigureAwait(false))
        {
            throw new InvalidOperationException("a live project already has that name");
        }

        SaveResult<ProjectRow> saved = await SaveAsync<ProjectRow, ProjectRowDto>(call, args).ConfigureAwait(false);
        // The session is ensured after the save so it sees the saved row, and call.SaveAsync then
        // persists whatever it added or changed.
        SessionRow session = await EnsureProjectSessionAsync(call, saved.Row).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        return new ProjectWithSession(
            RowMap.Dto<ProjectRowDto>(saved.Row),
            RowMap.Dto<SessionRowDto>(session),
            saved.Audit);
    }
}
