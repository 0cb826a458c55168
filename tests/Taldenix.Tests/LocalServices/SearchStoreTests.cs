using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Records;
using Taldenix.Search.Service.Storage;
using Xunit;

namespace Taldenix.Tests.LocalServices;

public sealed class SearchStoreTests
{
    /// <summary>
    /// On the store's PostgreSQL service, the initializer applies both migrations, a saved memory is
    /// queued for indexing under the store's transcript source, and the count trigger keeps that
    /// source's pending count; a second store id is refused.
    /// </summary>
    [Fact]
    public async Task InitializesTheStoreAndQueuesASavedMemory()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(InitializesTheStoreAndQueuesASavedMemory))) return;
        using var scope = new ServiceScope();
        await using var store = await PostgreSqlStore.StartAsync(scope.Root, default);
        var source = store.DataSource;
        var contexts = new MemoryDbContextFactory(() => new(() => store.DataSource, false));
        var storeId = Guid.NewGuid();
        await new SearchStoreInitializer(contexts).InitializeAsync(storeId);

        await using (var command = source.CreateCommand("""
            SELECT count(*) FROM memory."__EFMigrationsHistory";
            INSERT INTO memory.sources(id, name, draft, kind, exclusions, revision, availability) VALUES ('00000000-0000-0000-0000-000000000001', 'transcripts', false, 1, '{}', 1, 0);
            UPDATE memory.store_identity SET transcriptsourceid = '00000000-0000-0000-0000-000000000001';
            """))
            Assert.Equal(2L, await command.ExecuteScalarAsync());

        var saved = await new MemoryRecords(new StoreDatabase(contexts)).SaveAsync(
            new MemorySave(Guid.NewGuid(), "account", "Tea", "Green tea steeps at eighty degrees."), default);
        Assert.True(saved.Error is null, saved.Error?.ToString());
        Assert.Equal(CoverageState.Pending, saved.Value!.Coverage);
        await using (var command = source.CreateCommand("SELECT itemcount * 10 + pendingcount FROM memory.sources"))
            Assert.Equal(11L, await command.ExecuteScalarAsync());

        await Assert.ThrowsAsync<Taldenix.LocalServices.ServiceProtocolException>(
            () => new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid()));
    }
}
