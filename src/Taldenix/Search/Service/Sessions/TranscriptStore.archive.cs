/*
 * Updates project and session records through a shared Call context: saving a project's working
 * directory under a revision check, pinning conversations by adding resume rows, and setting or
 * clearing a project's archived flag. Each method reads the rows it needs, changes them, then
 * calls SaveAsync.
 */
using System.Data.Common;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private static async Task<ProjectWithSession> SaveProjectAsync(SaveArguments<ProjectRowDto> args, Call call)
    {
        ProjectRow row = await call.Projects.FirstOrDefaultAsync(existing => existing.Id == args.Row.Id, call.Token).ConfigureAwait(false) ??
            throw Fail.NotFound($"Project {args.Row.Id} does not exist.");
        // The caller must send the revision it last read, and any mismatch rejects the save before
        // anything is changed.
        if (row.Revision != args.Row.Revision)
        {
            throw Fail.Concurrency("The project metadata changed.");
        }

        // checked makes an overflowing revision throw instead of wrapping to a negative value.
        row.Revision = checked(row.Revision + 1);
        row.WorkingDirectory = args.Row.WorkingDirectory;
        await call.SaveAsync().ConfigureAwait(false);
        // Runs after the save, and SingleAsync throws unless exactly one root session of
        // ProjectKind with no source session exists for the project.
        Guid id = await call.Sessions.Where(session =>
                session.ProjectId == row.Id && session.Kind == ProjectKind && session.SourceSessionId == null)
            .Select(session => session.Id).SingleAsync(call.Token).ConfigureAwait(false);
        return new ProjectWithSession(RowMap.Dto<ProjectRowDto>(row), id);
    }

    private static async Task<NoResult> PinAsync(IdsArguments args, Call call)
    {
        foreach (Guid id in args.Ids)
        {
            // An unknown id throws before SaveAsync runs, so this method writes no pins from that
            // call.
            bool exists = await call.Sessions.AnyAsync(row => row.Id == id, call.Token).ConfigureAwait(false);
            if (!exists)
            {
                throw Fail.NotFound("The conversation does not exist.");
            }

            bool pinned = await call.Set<SessionResumeRow>().AnyAsync(row => row.Id == id, call.Token).ConfigureAwait(false);
            // An id that already has a resume row is skipped, so pinning it again changes nothing.
            if (!pinned)
            {
                call.Set<SessionResumeRow>().Add(new SessionResumeRow { Id = id });
            }
        }

        await call.SaveAsync().ConfigureAwait(false);
        return new NoResult();
    }

    private static async Task<NoResult> ArchiveAsync(OwnerChangeArguments args, Call call, bool archived)
    {
        ProjectRow? row = await call.Projects.FirstOrDefaultAsync(project => project.Id == args.Id, call.Token).ConfigureAwait(false);
        // A missing project, or one already in the requested state, returns early with its
        // revision, position and decided changes left untouched.
        if (row == null || row.Archived == archived)
        {
            return new NoResult();
        }

        row.Archived = archived;
        row.Revision = checked(row.Revision + 1);
        row.Position = await TopPositionAsync(call.Projects, args.Id, call.Token).ConfigureAwait(false);
        await call.SaveAsync().ConfigureAwait(false);
        // Decided changes are applied only after the project row has been saved.
        SessionChanges? changes = args.Decided;
        if (changes != null)
        {
            await ApplyChangesAsync(call, changes).ConfigureAwait(false);
        }

        return new NoResult();
    }
}
