/*
 * Holds the state objects behind SessionManager's project creation, project update, session
 * filtering, session forgetting and session creation. Project creation writes the roster row,
 * saves its settings (deleting the row again if that fails), caches the composed project, then
 * gives the project's session its initial model and finishes initializing it. Project update
 * checks the project under the roster gate and returns early when nothing changed. Otherwise it
 * persists settings before the row and refreshes the cached project and notifications. Session
 * creation reports failed store writes before rethrowing, then commits the session.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Inference.Contracts;
using Serilog;
using Taldenix.Agent.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Agent.Host.Core.Session;
public sealed partial class SessionManager : ICoreSessions,
    IAsyncDisposable, IChangeNotifier, ISessionManager, IToolReturnSource
{
    private sealed partial class ev
    {
        /// <summary>
        /// Only the row creation honours the captured cancellationToken. Every later step passes
        /// CancellationToken.None, so a cancel cannot stop the work once the row exists.
        /// </summary>
        internal Task<Taldenix.Agent.Host.Core.Projects.Project> CreateProjectAsync()
        {
            return InitializeAsync();
            async Task<Taldenix.Agent.Host.Core.Projects.Project> InitializeAsync()
            {
                StoredProject project = await cof.store.CreateProjectAsync(request.WorkingDirectory,
                    values.Name, cancellationToken).ConfigureAwait(false);
                await cof.RefreshProjectOrderAsync().ConfigureAwait(false);
                cof.RecordSettingsProject(project, values.Name);
                try
                {
                    await cof.SaveProjectSettingsAsync(project.Id, values,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception saveFailure)
                {
                    // A failed settings save deletes the just-created roster row. A failure of
                    // that delete is only logged, so the settings failure is still the one that
                    // propagates.
                    try { await cof.store.DeleteProjectAsync(project.Id,
                        CancellationToken.None).ConfigureAwait(false); }
                    catch (Exception cleanupFailure)
                    {
                        cof.logger.Error(cleanupFailure, "The roster row of project {ProjectId}, whose " +
                            "settings could not be saved, could not be deleted", project.Id);
                    }
                    // Undoes the RecordSettingsProject call made before the save. It is skipped
                    // when settingsLocations is null.
                    cof.settingsLocations?.ForgetProject(project.Id);
                    // Rethrows the original settings failure with its original stack trace.
                    ExceptionDispatchInfo.Capture(saveFailure).Throw();
                }
                // The cached project is built from the stored row and the values GuardedAsync
                // returns, not from the raw values.
                Taldenix.Agent.Host.Core.Projects.Project created = Compose(project,
                    await cof.GuardedAsync(values, CancellationToken.None).ConfigureAwait(false));
                cof.RememberProject(created);
                // The project's session is read by the SessionId on the created row. If it is
                // absent this throws, after the row and settings are already saved.
                StoredSession session = await cof.store.ReadSessionAsync(project.SessionId,
                    CancellationToken.None).ConfigureAwait(false)
                        ?? throw new InvalidOperationException("The project session does not exist.");
                session = session with
                {
                    Model = await cof.InitialSessionModelAsync(created,
                        CancellationToken.None).ConfigureAwait(false)
                };
                session = await cof.store.SaveSessionAsync(session, CancellationToken.None)
                    .ConfigureAwait(false);
                cof.RememberSession(session, startFresh: true);
                await cof.FinishSessionInitializationAsync(new ConversationOwner(created.SessionId),
                    CancellationToken.None).ConfigureAwait(false);
                return created;
            }
        }
    }
    /// <summary>
    /// Carries one project update's inputs and outputs. ApplySavedProjectAsync receives
    /// runtimeNotifications and following, and managedNotifications is assigned only when the
    /// update runs to the end.
    /// </summary>
    private sealed class ProjectUpdateContext
    {
        public CancellationToken cancellationToken;
        public SessionManager manager;
        public ProjectUpdate request;
        public List<Action> runtimeNotifications;
        public List<Guid> following;
        public Action managedNotifications;
        public Func<Taldenix.Agent.Host.Core.Projects.Project, bool> matchesRequest;
        internal Task UpdateAsync()
        {
            return UpdateProjectCoreAsync();
            async Task UpdateProjectCoreAsync()
            {
                cancellationToken.ThrowIfCancellationRequested();
                Taldenix.Agent.Host.Core.Projects.Project project;
                // The lookup and availability checks run inside the roster gate, which is released
                // before any await.
                using (manager.roster.Gate.EnterScope())
                {
                    // Shutdown is checked before the lookup, so a closing manager reports itself
                    // disposed rather than the project missing.
                    System.ObjectDisposedException.ThrowIf(manager.lifetime.ShuttingDown, this.manager);
                    project = manager.roster.Projects.FirstOrDefault(candidate => candidate.Id ==
                        request.ProjectId)
                            ?? throw new KeyNotFoundException($"Project {request.ProjectId} does not " +
                                "exist.");
                    if (project.Archived || manager.lifetime.IsClosing(project.Id))
                        throw new InvalidOperationException("The project is not available for editing.");
                }
                // A null WorkingDirectory in the request keeps the project's current directory.
                StoredProject row = RowOf(project) with
                {
                    WorkingDirectory = request.WorkingDirectory ?? project.WorkingDirectory
                };
                // Read directories are recomputed from the working directory followed by the
                // granted directories, together with the project's previous directories and read
                // directories.
                ProjectSettingsValues main = new ProjectSettingsValues(request.Name, request.AgentName,
                    request.Icon, request.Color, request.Instructions, request.DefaultModel,
                    request.FilePermission, request.GrantedDirectories)
                { ReadDirectories = FolderGrants.ReadAfterEdit(row.WorkingDirectory,
                    [row.WorkingDirectory, .. request.GrantedDirectories], request.ReadDirectories,
                    project.Directories, project.ReadDirectories) };
                ProjectSettingsValues values = main.Normalized();
                // Example: a request repeating every current value returns here and leaves
                // managedNotifications unset. A request changing only Name fails SameAs, so it
                // saves settings and then the row.
                if (values.SameAs(ProjectSettingsValues.Of(project)) && row == RowOf(project))
                    return;
                // Settings are written before the row. A failed row save below therefore leaves
                // the new settings persisted.
                if (!values.SameAs(ProjectSettingsValues.Of(project)))
                    await manager.SaveProjectSettingsAsync(project.Id, values, cancellationToken)
                        .ConfigureAwait(false);
                StoredProject stored;
                // The filter lets a cancellation raised by this update's own token pass through
                // unlogged. Every other store failure is logged and rethrown.
                try { stored = await manager.store.SaveProjectAsync(row, cancellationToken)
                    .ConfigureAwait(false); }
                catch (Exception storeFailure) when (storeFailure is not
                    OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    manager.logger.Error(storeFailure, "The roster row of project {ProjectId} could not be " +
                        "saved", project.Id);
                    throw;
                }
                ProjectSettingsValues saved = await manager.GuardedAsync(values, cancellationToken)
                    .ConfigureAwait(false);
                Taldenix.Agent.Host.Core.Projects.Project updated = Compose(stored, saved);
                // The settings record takes the composed project's name, which comes from the
                // guarded values.
                manager.RecordSettingsProject(stored, updated.Name);
                manager.RememberProject(updated);
                await manager.ApplySavedProjectAsync(updated, runtimeNotifications, following,
                    cancellationToken).ConfigureAwait(false);
                managedNotifications =
                    (await manager.PrepareManagedNotificationsAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Matches on the project id alone.
        /// </summary>
        internal bool IsRequestedProject(Taldenix.Agent.Host.Core.Projects.Project candidate)
        {
            return candidate.Id == request.ProjectId;
        }

        internal void ReportStoreError(string message)
        {
            manager.ReportProjectStoreError(request.ProjectId, message);
        }
    }
    /// <summary>
    /// Predicates relative to one owner session.
    /// </summary>
    private sealed class OwnerSessionFilter
    {
        public StoredSession owner;
        public Func<StoredSession, bool> activeWorkerFilter;
        /// <summary>
        /// True for workers the owner started that are still Working or in Backoff. Finished
        /// workers and sessions with no Worker are excluded.
        /// </summary>
        internal bool IsActiveWorker(StoredSession session)
        {
            return session.Worker?.OriginatingSessionId == owner.Id &&
                session.Status is SessionStatus.Working or SessionStatus.Backoff;
        }

        /// <summary>
        /// Open user conversations in the owner's project; the owner itself matches when it
        /// qualifies.
        /// </summary>
        internal bool IsOpenProjectConversation(StoredSession session)
        {
            return session.Kind == ConversationKind.User && session.ProjectId == owner.ProjectId &&
                !session.Archived;
        }
    }
    /// <summary>
    /// Same active-worker test as OwnerSessionFilter, keyed on the member session.
    /// </summary>
    private sealed class MemberSessionFilter
    {
        public StoredSession member;
        internal bool IsActiveWorker(StoredSession session)
        {
            return session.Worker?.OriginatingSessionId == member.Id && session.Status is
                SessionStatus.Working or SessionStatus.Backoff;
        }
    }
    private sealed class SessionForgetting
    {
        public SessionManager manager;
        public Guid sessionId;
        public Func<StoredSession, bool> workerFilter;
        /// <summary>
        /// Removes the session from the roster and executions, then its direct workers. Workers
        /// started by those workers are not visited by this loop.
        /// </summary>
        internal void Forget()
        {
            manager.roster.ForgetSession(sessionId);
            manager.executions.Forget([sessionId]);
            // When workerFilter is null, ??= stores a default originator test, so later calls
            // reuse it. ToArray snapshots the ids before ForgetSession changes the Sessions
            // collection being enumerated.
            foreach (Guid dependant in manager.roster.Sessions.Values.Where(workerFilter ??= session =>
                session.Worker?.OriginatingSessionId == sessionId).Select(session => session.Id).ToArray())
            {
                manager.roster.ForgetSession(dependant);
                manager.executions.Forget([dependant]);
            }
        }

        /// <summary>
        /// Matches sessions whose Worker names this session as originator.
        /// </summary>
        internal bool IsWorkerOf(StoredSession session)
        {
            return session.Worker?.OriginatingSessionId == sessionId;
        }
    }
    /// <summary>
    /// Holds one session creation; create performs the store write and save supplies the session
    /// that CreateAsync commits.
    /// </summary>
    private sealed class SessionCreation
    {
        public SessionManager manager;
        public Guid sessionId;
        public ManagedView<SessionSnapshot> requiredSource;
        public Func<CancellationToken, Task<StoredSession>> create;
        public CancellationToken cancellationToken;
        public Func<Task<StoredSession>> save;
        public Action<string> reportError;
        internal Task<ManagedView<SessionSnapshot>> CreateAsync(List<Action> notifications)
        {
            return CreateCoreAsync(notifications);
            // The session from save is committed with createRuntime false. Any save failure other
            // than a cancellation raised by this creation's own token is reported by message, then
            // rethrown.
            async Task<ManagedView<SessionSnapshot>> CreateCoreAsync(List<Action> notifications)
            {
                StoredSession session;
                try
                {
                    session = await save().ConfigureAwait(false);
                }
                catch (Exception failure) when (failure is not OperationCanceledException || !
                    cancellationToken.IsCancellationRequested)
                {
                    reportError(failure.Message);
                    throw;
                }
                return await manager.CommitSessionAsync(session, requiredSource, createRuntime: false,
                    notifications).ConfigureAwait(false);
            }
        }

        internal Task<StoredSession> SaveAsync()
        {
            // Runs create with the captured token and reports failures the same way, letting its
            // own cancellation pass unreported.
            return SaveCoreAsync();
            async Task<StoredSession> SaveCoreAsync()
            {
                try { return await create(cancellationToken).ConfigureAwait(false); }
                catch (Exception failure) when (failure is not OperationCanceledException || !
                    cancellationToken.IsCancellationRequested)
                {
                    reportError(failure.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Reports the message against this creation's sessionId.
        /// </summary>
        internal void ReportStoreError(string message)
        {
            manager.ReportStoreError(sessionId, message);
        }
    }
}
