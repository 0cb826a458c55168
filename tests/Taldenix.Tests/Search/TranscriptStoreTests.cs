using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Sessions;
using Taldenix.Search.Service.Storage;
using Taldenix.Tests.LocalServices;
using Xunit;

namespace Taldenix.Tests.Search;

public sealed class TranscriptStoreTests
{
    /// <summary>
    /// The session operations the Memory session store sends, through the store's own dispatch: a
    /// worker created in a project reads back as a worker, its execution contexts take the next
    /// sequence, clearing its history appends the notice and bumps the context selection, and
    /// another account finds none of it.
    /// </summary>
    [Fact]
    public async Task SessionOperationsRouteToTheStore()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(SessionOperationsRouteToTheStore))) return;
        using var scope = new ServiceScope();
        await using var postgres = await PostgreSqlStore.StartAsync(scope.Root, default);
        var contexts = new MemoryDbContextFactory(() => new(() => postgres.DataSource, false));
        await new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid());
        var project = Guid.NewGuid();
        await using (var data = contexts.CreateDbContext())
        {
            data.Set<ProjectRow>().Add(new ProjectRow { Id = project, AccountKey = "account", Name = "Garden" });
            await data.SaveChangesAsync();
        }
        var store = new TranscriptStore(contexts, Path.Combine(scope.Root, "staging"), new StoreDatabase(contexts));
        var connection = Guid.NewGuid();
        async Task<SessionReply<TResult>> CallAsync<TArgs, TResult>(string operation, TArgs arguments, string account = "account") =>
            SessionWire.Read<SessionReply<TResult>>(await store.HandleAsync(operation, connection,
                SessionWire.Write(new SessionRequest<TArgs>(account, arguments)), default));

        var worker = Guid.NewGuid();
        var created = await CallAsync<CreateSessionArguments, StoredSessionDto>("sessions.CreateSession",
            new(project, new SessionRowDto { Id = worker, Kind = 1, OwnerPluginId = "taldenix.memory" }));
        Assert.Null(created.Error);
        Assert.Equal(worker, (await CallAsync<IdArguments, SessionResult>("sessions.ReadWorker", new(worker))).Value!.Session.Row.Id);

        Assert.Equal(0, (await CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(worker, "{}", 2))).Value!.Sequence);
        Assert.Equal(1, (await CallAsync<CreateContextArguments, ExecutionContextRowDto>("sessions.CreateExecutionContext", new(worker, "{}", 2))).Value!.Sequence);

        var cleared = (await CallAsync<ClearHistoryArguments, SessionRowDto>("sessions.ClearSessionHistory", new(worker, "History cleared."))).Value!;
        Assert.NotNull(cleared.HeadNodeId);
        Assert.Equal(1, cleared.ContextSelectionRevision);
        var selection = (await CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(worker))).Value!;
        Assert.Equal(1, selection.Revision);

        var foreign = await CallAsync<OwnerArguments, ContextSelectionDto>("sessions.ReadCurrentContext", new(worker), "another");
        Assert.Equal(SessionErrorKind.NotFound, foreign.Error!.Kind);
    }
}
