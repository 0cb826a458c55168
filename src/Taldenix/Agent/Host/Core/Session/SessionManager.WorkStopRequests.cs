/*
 * Opens a work-stop request on the session manager, and builds the scoped process and git binding
 * used for provisioning. RequestWorkStopAsync marks the manager as halting under the roster lock
 * and waits out the workflow gate and every prompt control's gate. It then picks the sessions to
 * save for resume and queues a paused-work input for each running one, leaving settlement to a
 * background task. A failure after the halt is recorded resumes work and rethrows.
 * CreateProvisioningGit narrows a file-scope snapshot, registers a policy grant and binds git to a
 * process runtime built from the same values.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Inference;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Workspaces;

namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class SessionManager : ICoreSessions,
                                             IAsyncDisposable,
                                             IChangeNotifier,
                                             Taldenix.Agent.Sdk.ISessionManager,
                                             IToolReturnSource
{
    /// <summary>
    /// Open a work-stop request: halt the manager, wait for running work, save the affected sessions for resume
    /// and queue their stop inputs. Resumes work if any step fails.
    /// </summary>
    public async Task<Guid> RequestWorkStopAsync(WorkStopOperation operation,
                                                 string label,
                                                 bool offersProceedNow,
                                                 Guid? requesterId,
                                                 CancellationToken cancellationToken)
    {
        // Validation runs before the lock, so a blank label leaves the manager status unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        var open = new OpenWorkStop(Guid.NewGuid(), operation, label.Trim(), offersProceedNow);
        lock (roster.Gate)
        {
            // Only one request may be open at a time. The check and the status change share the
            // lock, so two callers cannot both open one.
            if (workStop is not null)
                throw new InvalidOperationException("Another work-stop request is open.");
            managerStatus = SessionManagerStatus.Halting;
            workStop = open;
        }
        try
        {
            // Acquiring and then at once releasing the gate waits for any workflow that holds it
            // to finish, without keeping the gate afterward.
            await lifetime.WorkflowGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            lifetime.WorkflowGate.Release();
            KeyValuePair<Guid, PromptControl>[] controls;
            // The controls are copied under the lock so that the waits below happen outside it.
            lock (roster.Gate)
                controls = executions.Controls();
            foreach (var control in controls)
            {
                // Each prompt control's gate is waited on in turn and then released, so the loop
                // ends only when no prompt holds its gate.
                await control.Value.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                ReleasePromptControl(control.Value, null);
            }
            var data = await ReadRosterDataAsync(cancellationToken).ConfigureAwait(false);
            HashSet<ConversationOwner> running = [.. RunningRuntimes().Select(runtime => runtime.Owner)];
            var sessions = new List<ConversationOwner>();
            foreach (var owner in data.Sessions.Select(session => new ConversationOwner(session.Id)))
            {
                var lifecycle = await store.ReadSessionLifecycleAsync(owner, cancellationToken).ConfigureAwait(false);
                // The requester's own running session is switched to Interrupted and remembered as
                // the requester. A null lifecycle fails both comparisons and is skipped.
                if (owner.Id == requesterId && lifecycle?.Status == SessionStatus.Running)
                {
                    await SaveSessionLifecycleAsync(lifecycle with {Status = SessionStatus.Interrupted},
                                                    cancellationToken)
                        .ConfigureAwait(false);
                    open.Requester = owner;
                }
                // A session is kept if it is the requester, is already Interrupted (including one
                // just set above), or has a running runtime. For example, if requester A is
                // running, B is Interrupted and C is idle with no runtime, the saved sessions are
                // A and B.
                if (owner.Id == requesterId
                    || lifecycle?.Status == SessionStatus.Interrupted
                    || running.Contains(owner))
                    sessions.Add(owner);
            }
            open.Sessions = sessions.ToArray();
            logger.Information(
                "Work-stop request {RequestId} ({Operation}) saves sessions {SessionIds} for resume before halting them; requester {RequesterId}",
                open.Id,
                open.Operation,
                open.Sessions.Select(owner => owner.Id).ToArray(),
                requesterId);
            await store.SaveResumeSessionsAsync(open.Sessions, cancellationToken).ConfigureAwait(false);
            // Only saved sessions that have a live runtime get a stop input. A runtime with no
            // current run uses the request id as its run id.
            var targets = RunningRuntimes()
                .Where(runtime => open.Sessions.Contains(runtime.Owner))
                .Select(runtime => new WorkStopTarget(runtime.Owner, runtime.CurrentRun?.RunId ?? open.Id, NewWorkPausedMessage(open.Label)))
                .ToArray();
            foreach (var change in await store.EnqueueWorkStopInputsAsync(targets, cancellationToken)
                                              .ConfigureAwait(false))
                ObserveQueue(change);
            // Settlement is not awaited, so the method returns once the inputs are queued.
            _ = SettleWorkStopAsync(targets, open);
        }
        catch
        {
            // On any failure, cancellation included, the halt is undone before the exception
            // propagates.
            await ResumeAfterWorkStopAsync(open).ConfigureAwait(false);
            throw;
        }
        // Listeners are notified only after every step has succeeded.
        Raise(null, null);
        return open.Id;
    }

    /// <summary>Scope a provisioning process to the granted roots, the provisioning root and the repositories' git data.</summary>
    private async Task<ProvisioningGit> CreateProvisioningGit(IReadOnlyList<string> repositories,
                                                              IReadOnlyList<string> granted,
                                                              FileScopeSnapshot files,
                                                              ExecutionPolicy policy,
                                                              string provisioningRoot,
                                                              HostScopeTarget target,
                                                              ICoreGit coreGit,
                                                              CancellationToken cancellationToken)
    {
        // Only file roots whose path appears in the granted list are kept, and the provisioning
        // root is appended to them.
        var provisioning = files with
        {
            Roots = [.. files.Roots.Where(root => granted.Contains(root.Path)), new FileRoot(provisioningRoot, false)]
        };
        // Git data roots are taken from the full root list, not the filtered one. They are then
        // appended, and the policy is widened to match.
        var gitRoots = FolderGrants.GitData(files.Roots, repositories);
        provisioning = provisioning with {Roots = [.. provisioning.Roots, .. gitRoots]};
        policy = FolderGrants.WithGitData(policy, gitRoots);
        var retirement = await settings.ReadPluginRetirementTimeoutAsync(cancellationToken).ConfigureAwait(false);
        // The same id ties the policy grant to the process runtime.
        var id = Guid.NewGuid();
        var policyGrant = policies.Writer.GrantOperation(target,
                                                          id,
                                                          new HostScopeAuthorityValue(provisioning, policy));
        var runtime = new AgentRunProcesses(processProvider, new ConversationOwner(target.Id), target, id,
                                              policy, [], retirement);
        // The file scope hands back the captured snapshot and policy each time rather than reading
        // them again.
        var fileScope = fileScopes.Create(() => provisioning,
                                          _ => Task.FromResult(policy));
        return new ProvisioningGit(runtime, fileScope, policyGrant, coreGit.Bind(runtime, fileScope, target));
    }
}
