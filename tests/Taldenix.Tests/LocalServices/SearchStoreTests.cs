using Taldenix.Search.Contracts;
using Taldenix.Search.Service;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Records;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Sources;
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

        // Wired as SearchBackend wires the service; the embedding model cannot be fetched here, so
        // indexing runs on words alone.
        var database = new StoreDatabase(contexts);
        await using var inference = SearchInference.Create(Path.Combine(scope.Root, "embeddings"));
        var files = ServiceComposition.CreateSourceFileSystem();
        var text = ServiceComposition.CreateTextRecognition(Path.Combine(scope.Root, "ocr-program"), Path.Combine(scope.Root, "ocr"));
        var processor = new ContentProcessor(inference.Engine, inference.Model.ModelId, ServiceComposition.CreatePdfEngine(),
            ServiceComposition.CreateDocumentFormats(), ServiceComposition.CreateMediaDecoding(scope.Root, scope.Root, files), text,
            _ => Task.FromResult<IReadOnlyList<string>>(["en"]));
        var content = new ItemContent(files, await ServiceComposition.CreateGitSourceReaderAsync(scope.Root), processor);
        await using var log = new SearchLog();
        using var indexer = new IndexWorker(database, processor, content, new AttachmentLinker(database, files), log);
        using var stop = new CancellationTokenSource();
        var indexing = indexer.RunAsync(inference.Initialization, stop.Token);
        for (var wait = 0; wait < 300 && (long)(await source.CreateCommand("SELECT pendingcount FROM memory.sources").ExecuteScalarAsync())! != 0; wait++)
            await Task.Delay(100);
        var search = new IndexedSearch(database, storeId, new SemanticSearch(inference.Engine, inference.Model.ModelId, inference.InstalledAsync),
            new ContentReader(database, storeId, content));
        var found = await search.SearchAsync(new SearchRequest("steeps", SearchDomain.All, SearchMode.ExactText, [],
            new GitSelection(GitSelectionKind.CurrentWorkingCopies, []), 10, false) { AccountKey = "account" }, () => TimeSpan.FromSeconds(30));
        Assert.True(found.Error is null, found.Error?.ToString());
        Assert.Equal("Tea", Assert.Single(found.Value!.Hits).Title);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => indexing);

        await Assert.ThrowsAsync<Taldenix.LocalServices.ServiceProtocolException>(
            () => new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid()));
    }
}
