/*
 * Sets up a fresh home folder with the Linux desktop platform's services, core settings and a
 * SQLite session store, then runs two flows against them. The first creates a project and session
 * in the store, plans a worker over a read-write scope rooted at home, records it, moves it to
 * Activating and acquires home as its workspace. The second observes a session scope with effects
 * whose first resume throws, then schedules reconciliation and waits for a second resume. xUnit
 * builds a new instance for each test and awaits InitializeAsync before it and DisposeAsync after
 * it.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Git;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Desktop.Platform;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.Sessions;

/// <summary>
/// A background worker as the sessions plugin prepares it: WorkerCreationPlanner plans it from its session's
/// grants, the SQLite store records it, and WorkerWorkspaceAcquisitionRun acquires its workspace over the Linux
/// platform's file scopes.
/// </summary>
public sealed class WorkerTests : IAsyncLifetime
{
    /// <summary>
    /// The one route both creates the session and plans the worker, so the planner is given the
    /// model the session already has.
    /// </summary>
    private static readonly ModelSelection Model = new(new ModelRoute("stand-in", "openai-api-key", "stand-in-model"));
    /// <summary>
    /// Each instance gets its own temporary folder, used as platform home, settings location,
    /// persist root and the project's working directory; DisposeAsync deletes it.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("worker-").FullName;
    private ServiceProvider provider = null!;

    /// <summary>Every model resolves (the planner only checks that the route resolves).</summary>
    private sealed class AnyModel : IModelCapabilityResolver
    {
        /// <summary>
        /// Both overloads complete at once with a null ConnectionAbilities; nothing else is
        /// returned.
        /// </summary>
        public Task<ConnectionAbilities> ResolveAsync(ModelSelection selection, CancellationToken cancellationToken = default)
            => Task.FromResult<ConnectionAbilities>(null!);
        public Task<ConnectionAbilities> ResolveAsync(ModelRoute route, CancellationToken cancellationToken = default)
            => Task.FromResult<ConnectionAbilities>(null!);
    }

    /// <summary>Git is not reached by a worker in an existing folder.</summary>
    public class NoGit : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create routes every ICoreGit member here, so each call returns null and
        /// does nothing.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => null;
    }

    /// <summary>
    /// The platform prepares the process and registers its services before the session store, which
    /// takes the platform's SessionStoreLocks. The returned task opens the SessionDatabase, so the
    /// database is open before a test resolves ISessionStore.
    /// </summary>
    public Task InitializeAsync()
    {
        var platform = new LinuxDesktopPlatform(AppContext.BaseDirectory);
        platform.PrepareProcess();
        var services = new ServiceCollection();
        platform.AddServices(services, new PlatformPaths(Path.Combine(home, "data"), AppContext.BaseDirectory, home));
        var locations = new SettingsLocations(home);
        var settings = new CoreSettings(new JsonSettingsProvider(locations), locations);
        var persist = new OsUserPersist(Path.Combine(home, "persist"));
        var dataStore = new DataStoreLocations(settings, locations, persist,
            new WorkStops(null!, settings, TimeProvider.System, Log.Logger, null), Log.Logger);
        // Session data goes under home/sessions, so it is removed together with the rest of the
        // test's folder.
        services.AddSqliteSessionStorage(platform.SessionStoreLocks, persist,
            new SessionStoreOptions { Location = Path.Combine(home, "sessions") }, dataStore,
            TimeProvider.System, Log.Logger, new InferencePayloadCodec());
        services.AddSingleton(settings);
        services.AddSingleton(Log.Logger);
        // Added after the platform's services; with Microsoft's container the last registration
        // wins for GetRequiredService, so both tests resolve this physical factory.
        services.AddSingleton<IFileScopeFactory, PhysicalFileScopeFactory>();
        provider = services.BuildServiceProvider();
        return provider.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await provider.DisposeAsync();
        // Releases pooled SQLite connections so they do not keep the database files open while the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task AWorkerPlannedInItsSessionsFolderIsRecordedPendingAndAcquiresThatFolder()
    {
        var store = provider.GetRequiredService<ISessionStore>();
        var files = provider.GetRequiredService<IFileScopeFactory>();
        var processes = provider.GetRequiredService<ICommandSandboxProvider>();
        var git = DispatchProxy.Create<ICoreGit, NoGit>();
        var planner = new WorkerCreationPlanner(new AnyModel(), files, processes, git, provider.GetRequiredService<CoreSettings>());
        var project = await store.CreateProjectAsync(home, "Main");
        var session = await store.CreateSessionAsync(project.Id, "First", Model);

        // The snapshot grants read-write over a single root at home and the policy is read-write,
        // so the worker is planned in its session's folder; the version passes the session and
        // project revisions as just created.
        var creation = await planner.PrepareAsync("taldenix.workers", new BackgroundWorkerRequest(session.Id, "Look into the parser"),
            Model, new FileScopeSnapshot(home, PermissionMode.ReadWrite, [new FileRoot(home, true)]),
            new ExecutionPolicy(PermissionMode.ReadWrite, default, false, []), null,
            new WorkerCreationVersion(session.Revision, project.Revision), CancellationToken.None);
        var worker = await store.CreateWorkerAsync(creation);
        // Admission takes pending workers.
        Assert.Equal(SessionStatus.Pending, worker.Status);

        // As admission does, the worker is activated before its workspace is acquired.
        var lifecycle = await store.ReadSessionLifecycleAsync(new ConversationOwner(worker.Id));
        // The worker is read again after this change, so the run gets the record with its
        // Activating status and current revision.
        await store.SetSessionLifecycleAsync(lifecycle with { Status = SessionStatus.Activating });
        worker = (await store.ReadWorkerAsync(worker.Id))!;
        // The finish callback stores the observed result against the entered worker's id and
        // revision.
        var acquisition = new WorkerWorkspaceAcquisitionRun(store, worker, Guid.NewGuid(), files,
            new HostScopeAuthority(files).Attach(), processes, git, TimeSpan.FromSeconds(5),
            (entered, observed) => store.FinishWorkerWorkspaceAsync(entered.Id, entered.Revision, observed));
        await using (acquisition)
        {
            var acquired = await acquisition.AcquireAsync();
            Assert.True(acquired.Worker!.Workspace.Diagnostic is null, acquired.Worker.Workspace.Diagnostic);
            // Confirmed, at home, with CreatedByCore false: the existing folder is used as it is
            // rather than created.
            Assert.Equal((WorkerWorkspaceAcquisitionState.Confirmed, home, false),
                (acquired.Worker!.Workspace.Acquisition, acquired.Worker.Workspace.CanonicalPath, acquired.Worker.Workspace.CreatedByCore));
            Assert.Equal(home, acquired.Worker.Files.WorkingDirectory);
        }
    }

    /// <summary>Resumes nothing and fails its first resume, as a pass whose prompt wake throws.</summary>
    private sealed class FailingOnceEffects : IScopePolicyEffects
    {
        public int Resumed;
        /// <summary>
        /// Only the call that raises the count to 1 returns a faulted task; every later call
        /// completes.
        /// </summary>
        public Task ResumeScopesAsync(IReadOnlySet<HostScopeTarget> scopes) =>
            Interlocked.Increment(ref Resumed) == 1 ? Task.FromException(new IOException("wake failed")) : Task.CompletedTask;
        public Task PublishAsync() => Task.CompletedTask;
    }

    /// <summary>A scope reconciliation pass that failed does not stop the next request from running one.</summary>
    [Fact]
    public async Task AScopeReconciliationRunsAgainAfterAFailedPass()
    {
        var settings = provider.GetRequiredService<CoreSettings>();
        var locations = new SettingsLocations(home);
        await using var authority = new HostScopeAuthority(provider.GetRequiredService<IFileScopeFactory>());
        using var rules = new PersonalPermissionRules(settings, locations);
        var policies = new SessionScopePolicies(authority, provider.GetRequiredService<ICommandSandboxProvider>(), settings, rules,
            new AgentReadScope(settings, locations, Log.Logger));
        var effects = new FailingOnceEffects();
        // Observing a session scope starts a pass that resumes it; the loop waits up to 50 × 100
        // ms, about five seconds, for that first, failing resume.
        await policies.ObserveAsync(new HostScopeTarget(HostScopeKind.Session, Guid.NewGuid()), false, effects);
        for (var wait = 0; wait < 50 && effects.Resumed < 1; wait++) await Task.Delay(100);

        // A count of exactly 2 shows the scheduled pass still ran after the failed one, and ran
        // once.
        policies.ScheduleReconciliation();
        for (var wait = 0; wait < 50 && effects.Resumed < 2; wait++) await Task.Delay(100);
        Assert.Equal(2, effects.Resumed);
        // Monitoring is closed before the using declarations dispose the rules and the authority
        // at the end of the method.
        await policies.CloseMonitoringAsync();
    }
}
