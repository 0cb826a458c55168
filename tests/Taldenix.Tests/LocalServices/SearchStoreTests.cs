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
    /// queued under the store's transcript source (the count trigger keeps its pending count), the
    /// index worker indexes it without an embedding model, a word search finds it, after an update
    /// only its new words do, and a second store id is refused.
    /// </summary>
    [Fact]
    public async Task SavedAndUpdatedMemoryIsFoundByWordSearch()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(SavedAndUpdatedMemoryIsFoundByWordSearch))) return;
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

        var database = new StoreDatabase(contexts);
        var memories = new MemoryRecords(database);
        var saved = await memories.SaveAsync(
            new MemorySave(Guid.NewGuid(), "account", "Tea", "Green tea steeps at eighty degrees."), default);
        Assert.True(saved.Error is null, saved.Error?.ToString());
        Assert.Equal(CoverageState.Pending, saved.Value!.Coverage);
        await using (var command = source.CreateCommand("SELECT itemcount * 10 + pendingcount FROM memory.sources"))
            Assert.Equal(11L, await command.ExecuteScalarAsync());

        // Wired as SearchBackend wires the service; the embedding model cannot be fetched here, so
        // indexing runs on words alone.
        await using var inference = SearchInference.Create(Path.Combine(scope.Root, "embeddings"));
        var files = ServiceComposition.CreateSourceFileSystem();
        var text = ServiceComposition.CreateTextRecognition(Path.Combine(scope.Root, "ocr-program"), Path.Combine(scope.Root, "ocr"));
        var processor = new ContentProcessor(inference.Engine, inference.Model.ModelId, ServiceComposition.CreatePdfEngine(),
            ServiceComposition.CreateDocumentFormats(), ServiceComposition.CreateMediaDecoding(scope.Root, scope.Root, files), text,
            _ => Task.FromResult<IReadOnlyList<string>>(["en"]));
        var content = new ItemContent(files, await ServiceComposition.CreateGitSourceReaderAsync(scope.Root), processor);
        await using var log = new SearchLog();
        using var indexer = new IndexWorker(database, processor, content, new AttachmentLinker(database, files), log);
        database.Changed = () => { indexer.Signal(); return ValueTask.CompletedTask; };
        using var stop = new CancellationTokenSource();
        var indexing = indexer.RunAsync(inference.Initialization, stop.Token);
        var search = new IndexedSearch(database, storeId, new SemanticSearch(inference.Engine, inference.Model.ModelId, inference.InstalledAsync),
            new ContentReader(database, storeId, content));
        async Task<IReadOnlyList<SearchHit>> IndexedHitsAsync(string words)
        {
            for (var wait = 0; wait < 300 && (long)(await source.CreateCommand("SELECT pendingcount FROM memory.sources").ExecuteScalarAsync())! != 0; wait++)
                await Task.Delay(100);
            var found = await search.SearchAsync(new SearchRequest(words, SearchDomain.All, SearchMode.ExactText, [],
                new GitSelection(GitSelectionKind.CurrentWorkingCopies, []), 10, false) { AccountKey = "account" }, () => TimeSpan.FromSeconds(30));
            Assert.True(found.Error is null, found.Error?.ToString());
            return found.Value!.Hits;
        }
        Assert.Equal("Tea", Assert.Single(await IndexedHitsAsync("steeps")).Title);
        // A deadline already spent before coverage is read fails the search instead of reading as no matches.
        Assert.NotNull((await search.SearchAsync(new SearchRequest("steeps", SearchDomain.All, SearchMode.ExactText, [],
            new GitSelection(GitSelectionKind.CurrentWorkingCopies, []), 10, false) { AccountKey = "account" }, () => TimeSpan.Zero)).Error);
        // Without the model the item is kept unavailable for meaning search, never failed.
        Assert.Equal(0L, await source.CreateCommand("SELECT count(*) FROM memory.index_items WHERE reason LIKE 'Indexing failed%'").ExecuteScalarAsync());

        // An update replaces the indexed text: the old words no longer find it, the new ones do.
        var updated = await memories.UpdateAsync(new MemoryUpdate(Guid.NewGuid(), "account", saved.Value.MemoryId, 1, "Tea", "Black tea brews at boiling."), default);
        Assert.True(updated.Error is null, updated.Error?.ToString());
        Assert.Equal(2, updated.Value!.Revision);
        Assert.Equal("Tea", Assert.Single(await IndexedHitsAsync("boiling")).Title);
        Assert.Empty(await IndexedHitsAsync("steeps"));
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => indexing);

        await Assert.ThrowsAsync<Taldenix.LocalServices.ServiceProtocolException>(
            () => new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid()));
    }
}
