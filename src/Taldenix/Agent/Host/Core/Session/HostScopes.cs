/*
 * Resolves file scopes for projects, sessions and workers by first asking the sessions to publish
 * the target and only then reading the scope from the authority, so an unpublished target gives
 * null, or a KeyNotFoundException through FileScopeAsync. Process starts take a ticket from the
 * sessions and wrap it in an admission that exposes the ticket's frozen scope and policy, reads
 * the current policy by ticket id, and ends the start at most once on dispose. The application
 * scope comes straight from the authority, with no publication step.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Resolves file scopes for host scope targets. A scope is returned only after the
/// sessions have published it.</summary>
public sealed class HostScopes(ICoreSessions sessions, HostScopeAuthority authority) : IFileAccess {
    /// <summary>Capture frozen policy for a live project, session, or worker id.</summary>
    public async Task<IFileScope> FileScopeAsync(HostScopeTarget target, CancellationToken cancellationToken) {
        IFileScope? scope = await FindAsync(target, cancellationToken).ConfigureAwait(false);
        return scope ?? throw new KeyNotFoundException("The requested host scope is unavailable.");
    }
    public Task<IFileScope?> ForProjectAsync(Guid projectId, CancellationToken cancellationToken = default) =>
        FindAsync(new HostScopeTarget(HostScopeKind.Project, projectId), cancellationToken);
    public Task<IFileScope?> ForSessionAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        FindAsync(new HostScopeTarget(HostScopeKind.Session, sessionId), cancellationToken);
    public Task<IFileScope?> ForWorkerAsync(Guid workerId, CancellationToken cancellationToken = default) =>
        FindAsync(new HostScopeTarget(HostScopeKind.Worker, workerId), cancellationToken);

    // Every admission's frozen target and policy come from the sessions' process-start ticket.
    public async Task<IProcessStartAdmission> BeginProcessStartAsync(
        HostScopeTarget scope, CancellationToken cancellationToken,
        string? storePluginId = null, string? sharedTemporaryStorePath = null) {
        ProcessStartTicket ticket = await sessions.BeginProcessStartAsync(
            scope, cancellationToken, storePluginId, sharedTemporaryStorePath).ConfigureAwait(false);
        return new Admission(sessions, ticket);
    }

    public Task<IFileScope> ForApplicationAsync(CancellationToken cancellationToken = default) {
        // Cancellation is checked only once, before the result is produced; the application scope
        // itself is returned synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IFileScope>(authority.ApplicationScope());
    }

    private async Task<IFileScope?> FindAsync(HostScopeTarget target, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(target);
        // An empty id is rejected before any session call, so no publication is attempted for it.
        if (target.Id == Guid.Empty)
            throw new ArgumentException("A file-scope owner identity cannot be empty.", nameof(target));
        // When the sessions decline to publish, the authority is not asked at all and the caller
        // gets null.
        return await sessions.PublishScopeAsync(target, cancellationToken).ConfigureAwait(false)
            ? authority.GetScope(target)
            : null;
    }

    private sealed class Admission(ICoreSessions sessions, ProcessStartTicket ticket)
        : IProcessStartAdmission {
        private int released;
        public HostScopeTarget Scope => ticket.Scope;
        public ExecutionPolicy Policy => ticket.Policy;
        /// <summary>
        /// The lookup goes by ticket id, so it reflects the policy now in force for this admission
        /// rather than the frozen Policy above.
        /// </summary>
        public Task<ExecutionPolicy?> ReadCurrentPolicyAsync(CancellationToken cancellationToken) =>
            sessions.ReadAdmittedProcessPolicyAsync(ticket.Id, cancellationToken);
        public void Dispose() {
            // The exchange makes second and concurrent Dispose calls no-ops; only the first caller
            // ends the start, and it blocks until the sessions finish.
            if (Interlocked.Exchange(ref released, 1) != 0) return;
            sessions.EndProcessStartAsync(ticket.Id).GetAwaiter().GetResult();
        }
    }
}
