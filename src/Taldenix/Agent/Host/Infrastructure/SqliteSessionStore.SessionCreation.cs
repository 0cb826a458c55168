/*
 * Creates a new session record for an existing project and saves it. Input is checked first. One
 * transaction then confirms the project exists and is not archived, works out the session's
 * position among that project's sessions, inserts the encoded row and commits. The caller gets
 * back the same in-memory record that was written, with its new identity, timestamps and position.
 */
using System.Text.Json;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Agent.Host.Infrastructure;

public sealed partial class SqliteSessionStore : ISessionStore, IUsageStore, ISessionHistoryClearing
{
    public async Task<StoredSession> CreateSessionAsync(Guid projectId, String title, ModelSelection model, Boolean workspaceBlocked = false, CancellationToken cancellationToken = default)
    {
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project identity cannot be empty.", nameof(projectId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ModelSelectionRules.Validate(model);

        await using var data = await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One transaction covers the project check, the position lookup and the insert, so they
        // commit together. If anything throws before the commit, disposing the uncommitted
        // transaction rolls it back.
        await using var transaction = await data.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Read without tracking because the project is only checked, never changed.
        var project = await data.Projects.AsNoTracking().FirstOrDefaultAsync(row => row.Id == projectId, cancellationToken).ConfigureAwait(false)
                      ?? throw new KeyNotFoundException($"Project {projectId} does not exist.");
        if (project.Archived)
        {
            throw new InvalidOperationException("Cannot create a session in an archived project.");
        }

        var now = DateTimeOffset.UtcNow;
        var sessionId = Guid.NewGuid();
        var stored = new StoredSession(
            sessionId,
            projectId,
            ConversationKind.Session,
            SessionStatus.Idle,
            0,
            title,
            now,
            now,
            false,
            model,
            null,
            PermissionMode.FullAccess,
            0,
            false);
        stored = stored with { WorkspaceBlocked = workspaceBlocked };

        // The position is computed only among this project's sessions, inside the same transaction
        // as the insert.
        stored = stored with { Position = await TopPositionAsync<SessionRow>(data, data.Sessions.Where(row => row.ProjectId == projectId), Guid.Empty, cancellationToken).ConfigureAwait(false) };
        data.Sessions.Add(SessionRowCodec.WriteSession(stored));
        await data.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return stored;
    }
}
