using System.Collections.Immutable;
using System.Text.Json;
using Serilog;
using System.Linq;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common;
using Taldenix.Agent.Plugin;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions
{
    /// <summary>
    /// Process scope of session-command handling. Every Command Log mutation and synchronous
    /// command retires into this rendezvous. Roster and rendezvous locks allow lock-free
    /// preparation, sequencing, guard construction and lease acquisition to overlap provider,
    /// MCP and user/network work; accepted registry removal waits for running executions to
    /// reach the corresponding idle execution boundary.
    /// </summary>

    internal sealed partial class WorkSuspension : IAsyncDisposable
    {
        /// <summary>
        /// Detaches every idle execution from its runner before the durable session-to-agent
        /// replacement is saved. The executions become <see cref="ExecutionLifecycle.Retiring"/>,
        /// rejecting later controller commands while their resource-owner tasks and leases remain
        /// retained. Old executions can never publish an event or retire a follow-up after the
        /// replacement was accepted.
        /// </summary>

        private async Task RetireCoreAsync(TaskCompletionSource completion, CancellationToken cancellationToken)
        {
            try
            {
                if (!cde.lifetime.RetiringForReplacement)
                {
                    await ValidateRunCompletionAsync(cancellationToken).ConfigureAwait(false);
                    // Reentrancy from the event or process-policy drain is rejected before any
                    // lock is taken.
                    cde.ThrowIfEventDrainReentrant();
                    cde.ThrowIfProcessPolicyDrainReentrant();
                    // Suspension gate first, then roster gate. Disposal, shutdown, fence and
                    // policies are checked and the lifetime flipped under both, so no command
                    // slips in between the checks and BeginRetirement.
                    lock (gate)
                    {
                        ObjectDisposedException.ThrowIf(disposal is not null, this);
                        using var entry = cde.roster.Gate.EnterScope();
                        cancellationToken.ThrowIfCancellationRequested();
                        ObjectDisposedException.ThrowIf(cde.lifetime.ShuttingDown, cde);
                        // The command fence must still hold admission. If it was lost, retirement
                        // stops before the lifetime changes, so nothing is left half-retired.
                        if (!cde.lifetime.Holds(cdf.Fence))
                        {
                            throw new InvalidOperationException(
                                "Replacement retirement lost command admission.");
                        }
                        policies?.Validate();
                        cde.lifetime.BeginRetirement();
                    }
                }

                // Runs even when retirement had already begun, so a repeated call re-awaits the
                // same replacement retirement instead of skipping it.
                await cde.RetireReplacementAsync().ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (OperationCanceledException exception) when (
                !cde.lifetime.RetiringForReplacement)
            {
                completion.TrySetCanceled(exception.CancellationToken);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        }


        /// <summary>
        /// Idempotent. The first caller creates the single disposal task and starts the resume.
        /// Later callers, including concurrent ones, get that same task.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            TaskCompletionSource? resume = null;
            Task completion;
            lock (gate)
            {
                if (disposal is null)
                {
                    // Continuations run asynchronously, so awaiting disposers do not run inline
                    // inside ResumeAsync's completion.
                    resume = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    disposal = resume.Task;
                }
                completion = disposal;
            }

            if (resume is not null)
            {
                // Fire-and-forget. Its failures still reach callers through the disposal task,
                // which it completes.
                _ = ResumeAsync(resume);
            }

            return new(completion);
        }


        private async Task ResumeAsync(TaskCompletionSource completion)
        {
            try
            {
                var retiring = retirement;
                if (retiring is not null)
                {
                    // A failed or cancelled retirement must not block the release. Its outcome was
                    // already reported through its own completion.
                    try
                    {
                        await retiring.ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (var runtime in runtimes)
                {
                    runtime.Dispose();
                }
                // Normally the successful replacement/retirement has already promoted the scope.
                // A cross-manager replacement crash can deliberately leave retirement to a future
                // owner's reconciliation while the old WAL owner closes. Its durable in-flight run
                // and turn records are the checkpoint for that adoption.
                if (!cde.lifetime.ShuttingDown)
                {
                    cde.lifetime.Promote();
                }
                // Release order matters. The fence, then policies, then commandsReleased, so
                // waiting commands resume only after admission and policy holds are gone.
                cdf.Dispose();
                policies?.Dispose();
                commandsReleased.TrySetResult();
                try
                {
                    // Scheduling is released last. Faults from the hold are only logged, so the
                    // rest of the teardown still runs.
                    await schedulingHold.ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Log.Debug("Sessions scheduling hold ended without success {Cause}",
                        ExceptionLogText.Cause(exception));
                }
                await cdg.DisposeAsync().ConfigureAwait(false);
                completion.TrySetResult();
            }
            catch (Exception exception)
            {
                // On a teardown failure, commands waiting for release see the same exception
                // instead of hanging.
                commandsReleased.TrySetException(exception);
                completion.TrySetException(exception);
            }
        }
    }

    /// <summary>Linked workspaces only. Source-directory sessions are path-exact, not Git-rooted.</summary>

    private sealed record WorkspaceBuild(SessionWorktree Workspace, IReadOnlyList<SkippedRepository> Skipped);
    internal sealed record SkippedRepository(string Name, string Reason);

    /// <summary>The only primary repository the host may remove through Git.</summary>

    private sealed record WorkspaceRemoval(string Path, HostScopeTarget Target, ICoreGit Git);

    /// <summary>Owner-derived Git projection access; no provider or user process is involved.</summary>

    private sealed record OwnerGitReads(
        AgentRunProcesses Processes,
        IManagedFileScope Scope,
        HostScopeAuthority.OperationGrant Authority,
        ICoreGit Reader) : IAsyncDisposable
    {

    public async ValueTask DisposeAsync()
    {
        // Processes are disposed before the file scope and the grant they run under.
        await Processes.DisposeAsync().ConfigureAwait(false);
        Scope.Dispose();
        Authority.Dispose();
    }
    }

    /// <summary>Host-owned provisioning roots only; no user process scope or provider lifetime.</summary>

    private sealed record ProvisioningGit(
        AgentRunProcesses Processes,
        IManagedFileScope Scope,
        HostScopeAuthority.OperationGrant Authority,
        ICoreGit Git) : IAsyncDisposable
    {

    public async ValueTask DisposeAsync()
    {
        // Processes are disposed before the file scope and the grant they run under.
        await Processes.DisposeAsync().ConfigureAwait(false);
        Scope.Dispose();
        Authority.Dispose();
    }
    }
}
