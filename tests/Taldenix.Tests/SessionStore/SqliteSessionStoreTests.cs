using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Agent.Host.Inference;
using Taldenix.Agent.Host.Infrastructure;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Xunit;

namespace Taldenix.Tests.SessionStore;

// The SQLite store as SqliteSessionStorePlugin composes it: AddSqliteSessionStorage's private
// provider, opened through its SessionDatabase.
public sealed class SqliteSessionStoreTests : IAsyncLifetime
{
    private readonly string home = Directory.CreateTempSubdirectory("sqlite-store-").FullName;
    private ServiceProvider provider = null!;
    private ISessionStore store = null!;

    private static readonly ModelSelection Model = new(new ModelRoute("local", "stand-in", "model"));

    public async Task InitializeAsync()
    {
        var locations = new SettingsLocations(home);
        var settings = new CoreSettings(new JsonSettingsProvider(locations), locations);
        var persist = new OsUserPersist(Path.Combine(home, "persist"));
        // The store's own location is set, so the data-store locations are never asked (and the
        // work stops they hold never reach the sessions).
        var dataStore = new DataStoreLocations(settings, locations, persist,
            new WorkStops(null!, settings, TimeProvider.System, Log.Logger, null), Log.Logger);
        provider = new ServiceCollection().AddSqliteSessionStorage(new PosixSessionStoreLocks(), persist,
            new SessionStoreOptions { Location = Path.Combine(home, "sessions") }, dataStore,
            TimeProvider.System, Log.Logger, new InferencePayloadCodec()).BuildServiceProvider();
        store = provider.GetRequiredService<ISessionStore>();
        await provider.GetRequiredService<SessionDatabase>().OpenAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await provider.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task A_session_is_saved_and_read_back()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var created = await store.CreateSessionAsync(project.Id, "First", Model);
        var renamed = await store.SaveSessionAsync(created with { Title = "Renamed" });

        var read = await store.ReadSessionAsync(created.Id);
        Assert.NotNull(read);
        Assert.Equal("Renamed", read.Title);
        Assert.Equal(Model, read.Model);
        Assert.Equal(renamed.Revision, read.Revision);
        Assert.Contains(await store.ListSessionsAsync(project.Id), session => session.Id == created.Id);
    }

    [Fact]
    public async Task A_save_from_a_stale_read_is_refused()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var created = await store.CreateSessionAsync(project.Id, "First", Model);
        await store.SaveSessionAsync(created with { Title = "Second" });

        await Assert.ThrowsAsync<SessionStoreConcurrencyException>(
            () => store.SaveSessionAsync(created with { Title = "Third" }));
        Assert.Equal("Second", (await store.ReadSessionAsync(created.Id))!.Title);
    }

    [Fact]
    public async Task A_prompt_is_claimed_only_at_the_current_queue_revision_and_leaves_the_queue_once_accepted()
    {
        var project = await store.CreateProjectAsync(home, "Main");
        var owner = new ConversationOwner((await store.CreateSessionAsync(project.Id, "First", Model)).Id);
        var queued = await store.EnqueueAsync(owner, new PromptInput("hello", []));
        Assert.Equal("hello", Assert.Single(queued.Queue.Items).Input.Input.Text);

        var stale = await store.TryClaimAsync(owner, queued.Queue.Revision - 1, Guid.NewGuid());
        Assert.Empty(stale.Value);
        var claimed = await store.TryClaimAsync(owner, queued.Queue.Revision, Guid.NewGuid());
        Assert.Equal(queued.Value.Id, Assert.Single(claimed.Value).Input.Id);
        Assert.Equal(PromptState.Claimed, Assert.Single(claimed.Queue.Items).State);

        var resolved = await store.ResolveClaimsAsync(owner, claimed.Value, InputAcceptance.Accepted);
        Assert.Empty(resolved.Items);
    }
}
