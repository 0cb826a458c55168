using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core.Projects;

namespace Taldenix.Agent.Host.Core.Session;

/// The host's authoritative picture of every project and session it knows.
internal sealed class SessionRoster
{
    internal Lock Gate { get; } = new();

    private readonly Lock writeGate = new();
    private volatile ImmutableList<Project> projects = ImmutableList.Create<Project>();
    private volatile ImmutableDictionary<Guid, StoredSession> sessions = ImmutableDictionary<Guid, StoredSession>.Empty;
    private Task writes = Task.CompletedTask;

    internal ImmutableList<Project> Projects => projects;

    internal ImmutableDictionary<Guid, StoredSession> Sessions => sessions;

    internal ImmutableDictionary<Guid, StoredSession> ArchivedRows { get; private set; } = ImmutableDictionary<Guid, StoredSession>.Empty;

    /// <summary>
    /// Drops every archived row of this project before adding the new ones, so rows missing from
    /// the new set disappear; an empty set clears the project.
    /// </summary>
    internal void ReplaceArchivedRows(Guid projectId, IEnumerable<StoredSession> rows)
        => ArchivedRows = ArchivedRows.RemoveRange(
            ArchivedRows.Values
                .Where(row => row.ProjectId == projectId)
                .Select(row => row.Id))
            .SetItems(rows.Select(row =>
                new KeyValuePair<Guid, StoredSession>(row.Id, row)));

    internal void AddArchivedRow(StoredSession row)
        => ArchivedRows = ArchivedRows.SetItem(row.Id, row);

    internal void RemoveArchivedRow(Guid sessionId)
        => ArchivedRows = ArchivedRows.Remove(sessionId);

    /// Bumped on every change to the roster or a session, so projections can
    /// tell whether a snapshot is still current without comparing contents.
    internal long Version { get; private set; }

    /// The last session a client had open.
    internal Guid? Selected { get; private set; }

    /// <summary>
    /// Callers may add several steps at once; Version only grows while count is positive.
    /// </summary>
    internal void Bump(int count = 1)
        => Version += count;

    internal void Select(Guid? sessionId)
        => Selected = sessionId;

    /// The client-owned clear-view claim, if one has been accepted.
    internal ViewClaim? ClearViewClaim { get; private set; }

    /// The host-owned temporary selection run by the Select Person command.
    internal PersonChoice? CurrentChoice { get; private set; }

    /// Opens the choice under the gate; the returned scope retires it when
    /// disposed, unless a newer choice has replaced it.
    internal PersonChoiceScope BeginPersonChoice(Guid target)
    {
        // A fresh token per choice lets an older scope recognise it has been replaced and leave
        // the newer choice alone.
        var choice = new PersonChoice(Guid.NewGuid(), target);
        lock (Gate)
            CurrentChoice = choice;
        return new(this, choice.Token);
    }

    internal sealed class PersonChoiceScope(SessionRoster roster, Guid token) : IDisposable
    {
        internal Guid Token { get; } = token;

        internal void Retarget(Guid target)
        {
            // Only the scope that still owns the current choice may move it; a superseded scope's
            // retarget is silently ignored.
            lock (roster.Gate)
                if (roster.CurrentChoice?.Token == Token)
                    roster.CurrentChoice = roster.CurrentChoice with { Target = target };
        }

        public void Dispose()
        {
            // Disposing twice, or after a newer choice took over, leaves the current choice
            // untouched.
            lock (roster.Gate)
                if (roster.CurrentChoice?.Token == Token)
                    roster.CurrentChoice = null;
        }
    }

    internal void ClaimClearView(ViewClaim claim)
        => ClearViewClaim = claim;

    internal void ReleaseClearView(ViewClaim claim)
    {
        // Record equality compares ClaimId and Target, so only the exact claim still held is
        // released.
        if (ClearViewClaim == claim)
            ClearViewClaim = null;
    }

    /// <summary>
    /// A null owner never clears anything; only a matching token retires the choice.
    /// </summary>
    internal void RetireChoice(Guid? owner)
    {
        if (owner is { } token && CurrentChoice?.Token == token)
            CurrentChoice = null;
    }

    /// Per-session store diagnostics, keyed by session id.
    internal ImmutableDictionary<Guid, string> StoreErrors = ImmutableDictionary<Guid, string>.Empty;

    /// Per-session rule notices, keyed by session id.
    internal ImmutableDictionary<Guid, string> RulesNotices = ImmutableDictionary<Guid, string>.Empty;

    internal void RememberProject(Project project)
    {
        // An archived project is never stored, even when it was not cached before.
        if (project.Archived)
        {
            // archive removes the project from every active project reader
            projects = projects.RemoveAll(existing => existing.Id == project.Id);
            return;
        }

        // don't cache the host's own mutable list object by reference
        var stored = project with
        {
            AdditionalDirectories = project.AdditionalDirectories is null ? null :
                [.. project.AdditionalDirectories],
        };
        project = stored;
        // Keeps a known project at its position and appends new ones at the end.
        var index = projects.FindIndex(existing => existing.Id == project.Id);
        projects = index < 0 ? projects.Add(project) : projects.SetItem(index, project);
    }

    internal void RememberSession(StoredSession session)
    {
        // Archiving removes the session; otherwise Grants is copied so later changes to the
        // caller's list do not show through.
        sessions = session.Archived
            ? sessions.Remove(session.Id)
            : sessions.SetItem(session.Id, session with
            {
                Grants = session.Grants is null ? null : [.. session.Grants],
            });
    }

    internal void ForgetSession(Guid sessionId)
        => sessions = sessions.Remove(sessionId);

    internal Guid[] ForgetProject(Guid projectId)
    {
        projects = projects.RemoveAll(project => project.Id == projectId);
        // Collects ids before removal so the caller learns which sessions went away with the
        // project.
        var ids = sessions.Values
            .Where(session => session.ProjectId == projectId)
            .Select(session => session.Id)
            .ToArray();
        sessions = sessions.RemoveRange(ids);
        // Archived rows of the project are cleared too, so nothing of it remains.
        ReplaceArchivedRows(projectId, []);
        return ids;
    }

    /// Installed once, at host startup, before any client can subscribe.
    internal void Replace(
        IEnumerable<Project> read,
        IEnumerable<StoredSession> readSessions)
    {
        // Archived entries are filtered out, matching RememberProject and RememberSession.
        projects = read.Where(project => !project.Archived)
            .Select(project => project with
            {
                AdditionalDirectories = project.AdditionalDirectories is null ? null :
                    [.. project.AdditionalDirectories],
            })
            .ToImmutableList();
        sessions = readSessions.Where(session => !session.Archived)
            .Select(session => session with
            {
                Grants = session.Grants is null ? null : [.. session.Grants],
            })
            .ToImmutableDictionary(session => session.Id);
    }

    internal (Task Previous, TaskCompletionSource Own) ReserveWrite()
    {
        // Continuations run asynchronously so completing one write does not run the next writer's
        // continuation inline on the completing thread.
        var own = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (writeGate)
        {
            // Each caller gets the task it must await before writing and installs its own as the
            // new tail, so writes land in reservation order; the caller must complete its source
            // or every later writer waits forever.
            var previous = writes;
            writes = own.Task;
            return (previous, own);
        }
    }

    /// Resolves once every write issued so far has landed, chaining to later
    /// ones; the durability barrier a disposed host awaits before releasing
    /// run locks and worktrees. Issue no new writes after awaiting it.
    internal Task Writes
    {
        // Reads the tail under the same lock as ReserveWrite, so the task returned is the most
        // recently reserved write and never a torn or stale one.
        get
        {
            lock (writeGate)
                return writes;
        }
    }
}

/// A claim on the selected side-panel destination.
internal sealed record ViewClaim(Guid ClaimId, Guid Target);

/// The host-owned temporary destination for the Select Person gesture.
internal sealed record PersonChoice(Guid Token, Guid Target);
