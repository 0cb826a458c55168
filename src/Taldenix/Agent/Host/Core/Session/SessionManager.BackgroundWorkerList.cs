/*
 * Lists background workers and builds read-only git access for the session manager. Project
 * settings are trimmed to the directory grants that survive a check. Worker listing runs inside a
 * command activity and, when a command authority is given, also under the workflow gate, with the
 * query rebuilt from that authority. Git reads get a fresh session whose file snapshot and process
 * policy are forced read-only, with extra readable roots added.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions
{
    /// <summary>
    /// Read directories are cut down to the kept grants. For example, grants {A, B} with reads {B,
    /// C} and kept {A} give reads {}.
    /// </summary>
    private async Task<ProjectSettingsValues> GuardedAsync(
        ProjectSettingsValues values,
        CancellationToken cancellationToken)
    {
        var kept = await KeptGrantsAsync(
            values.GrantedDirectories,
            "project.granted-directories",
            cancellationToken).ConfigureAwait(false);
        // When no grant was dropped, the original record is returned unchanged instead of a
        // rebuilt copy.
        if (kept.Count == values.GrantedDirectories.Count)
        {
            return values;
        }
        return values with
        {
            GrantedDirectories = kept,
            ReadDirectories = [.. values.ReadDirectories.Where(kept.Contains)],
        };
    }
    public async Task<IReadOnlyList<BackgroundWorkerSnapshot>> ListBackgroundWorkersAsync(
        BackgroundWorkerQuery? query = null,
        WorkerCommandAuthority? authority = null,
        CancellationToken cancellationToken = default)
    {
        // The activity may be null; the outer finally disposes it on every exit, including throws
        // from the checks below.
        var commandActivity = BeginCommand(false, false);
        try
        {
        cancellationToken.ThrowIfCancellationRequested();
        System.ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
        // A null query stays null; otherwise its statuses become an immutable hash set.
        query = query is null ? null : query with { Statuses = query.Statuses?.ToImmutableHashSet() };
        // Workflow membership is the same consistency fence as worker lifecycle
        // mutation. Do not hold the session gate while waiting out shutdown.
        if (authority is not null)
        {
            // The gate is taken only with an authority, and the finally below releases it under
            // the same condition.
            await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            if (authority is not null)
            {
                RequireWorkerSource(authority);
                var hasWorker = roster.Sessions.GetValueOrDefault(authority.Source.Owner.Id);
                // Worker-kind owners get no owner scope here; their results are filtered by
                // originating session after the store call instead.
                var ownerScope = hasWorker?.Kind == ConversationKind.Worker ? (Guid?)null : authority.Source.Owner.Id;
                // The authority replaces any caller plugin or owner filter and keeps only the
                // requested statuses.
                query = new(authority.PluginId, ownerScope, query?.Statuses);
            }
            var values = await store.ListWorkersAsync(query, cancellationToken).ConfigureAwait(false);
            if (authority is not null)
            {
                // The roster is read again after the store call, so the filter uses the owner's
                // current kind.
                var continuing = roster.Sessions.GetValueOrDefault(authority.Source.Owner.Id);
                if (continuing?.Kind == ConversationKind.Worker)
                {
                    values = [.. values.Where(value => value.Worker?.OriginatingSessionId == authority.Source.Owner.Id)];
                }
            }
            lock (roster.Gate)
            {
                // Shutdown or cancellation that happens during the store call is caught here,
                // under the roster gate, before snapshots are built.
                System.ObjectDisposedException.ThrowIf(lifetime.ShuttingDown, this);
                cancellationToken.ThrowIfCancellationRequested();
                // WorkerSnapshotFor can yield null, and those entries are dropped.
                return [.. values.Select(WorkerSnapshotFor).OfType<BackgroundWorkerSnapshot>()];
            }
        }
        finally
        {
            if (authority is not null)
            {
                lifetime.WorkflowGate.Release();
            }
        }
        }
        finally
        {
            commandActivity?.Dispose();
        }
    }

    private async Task<OwnerGitReads?> OwnerGitReadsAsync(
        HostScopeTarget target,
        IReadOnlyList<string> readable,
        ICoreGit coreGit,
        CancellationToken cancellationToken)
    {
        var scope = await FileScopeAsync(target, cancellationToken).ConfigureAwait(false);
        var policy = await ProcessPolicyAsync(target, cancellationToken).ConfigureAwait(false);
        var retirementTimeout = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken).ConfigureAwait(false);
        var snapshot = await scope.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        snapshot = snapshot with
        {
            // A foreign-origin worker for a host that does not own the
            // subject must never write (branch creation, writebacks). The
            // readable-root grants are launch reads.
            Mode = PermissionMode.ReadOnly,
            Roots = [.. snapshot.Roots, .. readable.Select(path => new FileRoot(path, false))],
        };
        policy = policy with
        {
            Mode = PermissionMode.ReadOnly,
            SandboxLevel = CommandSandboxLevel.ReadOnly,
            WritableRoots = [],
            ReadableRoots = policy.ReadableRoots is { } configured ? [.. configured, .. readable] : null,
        };
        // A fresh session id ties the grant and the process set together.
        var session = Guid.NewGuid();
        var grant = policies.Writer.GrantOperation(
            target,
            session,
            new HostScopeAuthorityValue(snapshot, policy));
        var processes = new AgentRunProcesses(
            processProvider,
            new ConversationOwner(target.Id),
            target,
            session,
            policy,
            [],
            retirementTimeout);
        // The scope always returns the fixed read-only snapshot and policy captured above.
        var readOnlyScope = fileScopes.Create(() => snapshot, _ => Task.FromResult(policy), null);
        return new OwnerGitReads(processes, readOnlyScope, grant, coreGit.Bind(processes, readOnlyScope, target));
    }
}
