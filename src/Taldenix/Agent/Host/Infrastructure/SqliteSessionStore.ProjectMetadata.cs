/*
 * Saves a project's working directory under an optimistic revision check, then returns the stored
 * project paired with its one session that has no source session. Each successful save raises the
 * stored revision by one.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredProject> SaveProjectMetadataAsync(StoredProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentOutOfRangeException.ThrowIfNegative(project.Revision);
        if (project.Id == Guid.Empty)
        {
            throw new ArgumentException("A project identity cannot be empty.", nameof(project));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(project.WorkingDirectory);
        await using var db = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.Projects.FirstOrDefaultAsync(existing => existing.Id == project.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Project {project.Id} does not exist.");
        // A stale caller fails here: a stored revision of 4 with a passed revision of 3 throws,
        // and nothing is written.
        if (row.Revision != project.Revision)
        {
            throw new SessionStoreConcurrencyException("The project metadata changed.");
        }
        // checked makes a revision at its type's maximum throw instead of wrapping to a negative
        // value.
        row.Revision = checked(row.Revision + 1);
        row.WorkingDirectory = project.WorkingDirectory;
        await SaveMetadataChangesAsync(db, cancellationToken).ConfigureAwait(false);
        // Runs after the save, so a throw here leaves the change stored; SingleAsync throws on
        // zero or several matching sessions.
        var sessionId = await db.Sessions
            .Where(session => session.ProjectId == row.Id
                && session.Kind == ConversationKind.Session
                && session.SourceSessionId == null)
            .Select(session => session.Id)
            .SingleAsync(cancellationToken).ConfigureAwait(false);
        return SessionRowCodec.ReadProject(row, sessionId);
    }
}
