/*
 * Reads and updates project and session records in the SQLite store, using a separate short-lived
 * context for each call. Project listing pairs each project row with the id of its own root
 * project-kind session. Saving a project writes only its working directory, and only after a
 * revision check. The two session listings return either every unarchived session of an unarchived
 * project, or one project's sessions filtered by kind and archive state, ordered by id.
 */
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// SQLite-backed <see cref="ISessionStore"/>. Every public method takes its own
/// <see cref="AgentDbContext"/> and disposes it before the method returns.
/// </summary>
public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    // ==================================================================================
    // Projects
    // ==================================================================================

    public async Task<IReadOnlyList<StoredProject>> ListProjectsAsync(
        bool showArchived, CancellationToken cancellationToken)
    {
        await using var dbContext = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Untracked reads, because these rows are only mapped to stored records and never saved
        // back.
        var query = dbContext.Projects.AsNoTracking();
        if (!showArchived) query = query.Where(row => !row.Archived);

        // Read the rows into memory before mapping, so row mapping does not stack a nested
        // command enumeration on the open outer reader.
        var rows = await query.OrderBy(row => row.Position).ThenBy(row => row.Id).ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each project's own conversation: the project-kind session that is not a branch of another.
        var sessions = await dbContext.Sessions.AsNoTracking()
            .Where(row => row.Kind == ConversationKind.Project && row.SourceSessionId == null)
            .ToDictionaryAsync(row => row.ProjectId, row => row.Id, cancellationToken)
            .ConfigureAwait(false);

        // The dictionary built above throws if two root project conversations share a project id.
        // A project with no root conversation gets the default session id from GetValueOrDefault.
        return [.. rows.Select(row => SessionRowCodec.ReadProject(row, sessions.GetValueOrDefault(row.Id)))];
    }

    public async Task<StoredProject> SaveProjectAsync(
        StoredProject project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentOutOfRangeException.ThrowIfNegative(project.Revision);
        if (project.Id == Guid.Empty)
            throw new ArgumentException("A project identity cannot be empty.", nameof(project));
        ArgumentException.ThrowIfNullOrWhiteSpace(project.WorkingDirectory);
        await using var dbContext = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This query is tracked, unlike the listings, so the change below is written by
        // SaveChangesAsync. A missing project is reported as KeyNotFoundException.
        var row = await dbContext.Projects.FirstOrDefaultAsync(value => value.Id == project.Id, cancellationToken)
            .ConfigureAwait(false) ?? throw new KeyNotFoundException($"Project {project.Id} does not exist.");
        // Revision is the optimistic concurrency token, as for sessions.
        if (row.Revision != project.Revision)
            throw new SessionStoreConcurrencyException("The project metadata changed.");
        // Only the working directory is persisted. An unchanged directory skips both the write and
        // the revision bump, so saving the same value twice with revision 3 succeeds both times.
        if (row.WorkingDirectory != project.WorkingDirectory)
        {
            row.WorkingDirectory = project.WorkingDirectory;
            // checked makes the increment throw OverflowException at the type's maximum instead of
            // wrapping to a negative revision.
            row.Revision = checked(row.Revision + 1);
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        // The session id comes from the caller's project rather than being reread from the store.
        return SessionRowCodec.ReadProject(row, project.SessionId);
    }

    public async Task<IReadOnlyList<StoredSession>> ListActiveSessionsAsync(
        CancellationToken cancellationToken)
    {
        await using var dbContext = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Unarchived sessions whose project is itself unarchived.
        var rows = await dbContext.Sessions.AsNoTracking()
            .Where(row => !row.Archived
                && dbContext.Projects.Any(project => project.Id == row.ProjectId && !project.Archived))
            .OrderBy(row => row.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // A session whose project row does not exist is excluded, because the Any test finds no
        // match for it.
        return rows.Select(SessionRowCodec.ReadSession).ToArray();
    }

    public async Task<IReadOnlyList<StoredSession>> ListSessionsAsync(
        Guid projectId, ConversationKind? kind, bool showArchived,
        CancellationToken cancellationToken)
    {
        await using var dbContext = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = dbContext.Sessions.AsNoTracking().Where(row => row.ProjectId == projectId);
        if (kind is not null)
        {
            var wanted = kind.Value;
            // Filtering by kind also drops branched sessions. With a null kind, branches are
            // listed too.
            query = query.Where(row => row.Kind == wanted && row.SourceSessionId == null);
        }
        if (!showArchived) query = query.Where(row => !row.Archived);

        // Rows are materialized before mapping, as in ListProjectsAsync.
        return (await query.OrderBy(row => row.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false))
            .Select(SessionRowCodec.ReadSession).ToArray();
    }
}
