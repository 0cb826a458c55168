/*
 * Tests of the search service's source, indexing and search parts, each run on a PostgreSQL store
 * started in a private temporary root. Each test first hands off to an unprivileged rerun when the
 * process is root. The first test wires a source monitor, an index worker and an indexed search
 * over one StoreDatabase, whose Changed callback wakes the worker, then polls the search until the
 * expected hits appear. The second sends a source list through the service's JSON options and
 * back. The third holds one problem write inside context creation so that two problem writes
 * overlap, then reads the stored reason with plain SQL.
 */
using System.Diagnostics;
using System.Security.Cryptography;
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

public sealed class SearchSourceTests
{
    /// <summary>
    /// Wired as SearchBackend serves a store: a folder registered as a source is listed and
    /// indexed, a word in a text file is found by full-text search and part of its name by the
    /// trigram name search; an audio file is indexed only once its transcript is set, and then a
    /// word of the transcript finds it; a folder that is a Git checkout has its committed file found
    /// as a versioned file of its branch, and a Git-ignored file not at all.
    /// </summary>
    [Fact]
    public async Task RegisteredFolderIsIndexedAndFoundByWordsNamesAndTranscript()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(RegisteredFolderIsIndexedAndFoundByWordsNamesAndTranscript))) return;
        using var scope = new ServiceScope();
        var folder = Directory.CreateDirectory(Path.Combine(scope.Root, "notes")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "harvest-plan.txt"), "The orchard picks apples after the first frost.");
        var audio = Path.Combine(folder, "talk.mp3");
        // These bytes are read back later and hashed to key the transcript, so the file must stay
        // unchanged until then.
        await File.WriteAllBytesAsync(audio, [0x49, 0x44, 0x33, 3, 0, 0, 0, 0, 0, 0, 1, 2, 3]);
        await using var store = await PostgreSqlStore.StartAsync(Path.Combine(scope.Root, "store"), default);
        var source = store.DataSource;
        var contexts = new MemoryDbContextFactory(() => new(() => store.DataSource, false));
        var storeId = Guid.NewGuid();
        // The same storeId is passed later to IndexedSearch and ContentReader, which read this
        // initialized store.
        await new SearchStoreInitializer(contexts).InitializeAsync(storeId);
        var database = new StoreDatabase(contexts);

        await using var inference = SearchInference.Create(Path.Combine(scope.Root, "embeddings"));
        var files = ServiceComposition.CreateSourceFileSystem();
        var text = ServiceComposition.CreateTextRecognition(Path.Combine(scope.Root, "ocr-program"), Path.Combine(scope.Root, "ocr"));
        var media = ServiceComposition.CreateMediaDecoding(scope.Root, scope.Root, files);
        // The store and embeddings folders are listed as the service's own paths; the notes and
        // repository folders are their siblings under the root, not inside them.
        var owned = new ServiceOwnedPaths(files, [Path.Combine(scope.Root, "store"), Path.Combine(scope.Root, "embeddings")]);
        var catalog = new SourceCatalog(database, files, owned);
        var works = new SourceWork();
        var git = await ServiceComposition.CreateGitSourceReaderAsync(scope.Root);
        var processor = new ContentProcessor(inference.Engine, inference.Model.ModelId, ServiceComposition.CreatePdfEngine(),
            ServiceComposition.CreateDocumentFormats(), media, text, _ => Task.FromResult<IReadOnlyList<string>>(["en"]));
        var content = new ItemContent(files, git, processor);
        var attachments = new AttachmentLinker(database, files);
        await using var log = new SearchLog();
        using var indexer = new IndexWorker(database, processor, content, attachments, log);
        // Each change the database reports signals the indexer, so a newly saved source or
        // transcript gets indexed without another trigger.
        database.Changed = () => { indexer.Signal(); return ValueTask.CompletedTask; };
        var writes = new SourceWrites(database);
        var problems = new SourceProblems(writes);
        // The monitor and the Git reconciler need each other: the lambda captures this variable
        // and reads it only when called, after the monitor has been assigned below.
        SourceMonitor? monitor = null;
        var gitReconciler = new GitReconciler(files, owned, git, writes, works, problems,
            (id, targets, cancellation) => monitor!.WatchAsync(id, targets, cancellation));
        monitor = new SourceMonitor(database, catalog, files, owned,
            new SourceReconciler(files, owned, writes, gitReconciler, works, problems), gitReconciler, works, problems, attachments, log);
        using var stop = new CancellationTokenSource();
        // Both loops run in the background until the stop token is cancelled at the end of the
        // test.
        var monitoring = Task.Run(() => monitor.RunAsync(stop.Token));
        var indexing = Task.Run(() => indexer.RunAsync(inference.Initialization, stop.Token));
        var search = new IndexedSearch(database, storeId, new SemanticSearch(inference.Engine, inference.Model.ModelId, inference.InstalledAsync),
            new ContentReader(database, storeId, content), id => works.Waiting(id).Any);

        var saved = await catalog.SaveAsync(new SourceChange(Guid.NewGuid(),
            new SourceRegistration(Guid.NewGuid(), "Notes", RegisteredSourceKind.FileSystem, folder, null, new SourceExclusions([], []), false),
            null, new SourceExclusions([], [])));
        Assert.True(saved.Error is null, saved.Error?.ToString());

        // The search is polled up to 300 times, 100 ms apart, until at least the expected number
        // of hits come back. With expected 0 the first answer returns at once because 0 >= 0, so
        // the "lighthouse" check reads the index a single time, before the transcript exists.
        async Task<IReadOnlyList<SearchHit>> HitsAsync(string query, SearchMode mode, int expected)
        {
            IReadOnlyList<SearchHit> hits = [];
            for (var wait = 0; wait < 300; wait++)
            {
                // The deadline callback gives every poll a fresh 30 seconds.
                var found = await search.SearchAsync(new SearchRequest(query, SearchDomain.All, mode, [],
                    new GitSelection(GitSelectionKind.CurrentWorkingCopies, []), 10, false) { AccountKey = "account" }, () => TimeSpan.FromSeconds(30));
                Assert.True(found.Error is null, found.Error?.ToString());
                hits = found.Value!.Hits;
                if (hits.Count >= expected) break;
                await Task.Delay(100);
            }
            return hits;
        }
        Assert.Equal("harvest-plan.txt", Assert.Single(await HitsAsync("frost", SearchMode.ExactText, 1)).Title);
        // "vest-pl" is not a whole word: it spans the hyphen inside "harvest-plan", so only the
        // name search can match it.
        Assert.Equal("harvest-plan.txt", Assert.Single(await HitsAsync("vest-pl", SearchMode.Name, 1)).Title);
        Assert.Empty(await HitsAsync("lighthouse", SearchMode.ExactText, 0));

        var transcripts = new FileTranscripts(database);
        // The lower-case hex SHA-256 of the file's bytes ties the transcript to this exact file
        // content.
        var sha = Convert.ToHexStringLower(SHA256.HashData(await File.ReadAllBytesAsync(audio)));
        var set = await transcripts.SetAsync(new FileTranscriptChange(Guid.NewGuid(), new FileAddress(audio, null, null, null, null),
            new MediaTranscript(sha, [new TranscriptSegment(0, 1500, "Welcome aboard the lighthouse tour.")])) { AccountKey = "account" }, default);
        Assert.True(set.Error is null, set.Error?.ToString());
        // Before the transcript was set this word found nothing; now the audio file is its single
        // hit.
        Assert.Equal("talk.mp3", Assert.Single(await HitsAsync("lighthouse", SearchMode.ExactText, 1)).Title);

        var repository = Directory.CreateDirectory(Path.Combine(scope.Root, "repository")).FullName;
        void Git(params string[] arguments)
        {
            // "-C" runs git inside the repository folder, and standard error is captured so a
            // failing command shows its message in the assertion.
            using var git = Process.Start(new ProcessStartInfo("git", ["-C", repository, .. arguments]) { RedirectStandardError = true })!;
            git.WaitForExit();
            Assert.True(git.ExitCode == 0, git.StandardError.ReadToEnd());
        }
        // The branch is named trunk so the branch check at the end can recognize it.
        Git("init", "-q", "-b", "trunk");
        // Both text files mention "ferry", but *.log keeps build.log out of the commit, so a
        // single hit shows that the ignored file is not indexed.
        await File.WriteAllTextAsync(Path.Combine(repository, ".gitignore"), "*.log\n");
        await File.WriteAllTextAsync(Path.Combine(repository, "pier.txt"), "The ferry docks at the northern pier.");
        await File.WriteAllTextAsync(Path.Combine(repository, "build.log"), "The ferry log is ignored.");
        Git("add", ".");
        // The identity is passed with -c so the commit does not depend on the machine's Git
        // configuration.
        Git("-c", "user.name=Test", "-c", "user.email=test@example.invalid", "commit", "-q", "-m", "pier");
        saved = await catalog.SaveAsync(new SourceChange(Guid.NewGuid(),
            new SourceRegistration(Guid.NewGuid(), "Repository", RegisteredSourceKind.FileSystem, repository, null, new SourceExclusions([], []), false),
            null, new SourceExclusions([], [])));
        Assert.True(saved.Error is null, saved.Error?.ToString());
        // The poll stops at one hit, so Assert.Single also fails if the ignored file shows up in
        // that same answer.
        var versioned = Assert.Single(await HitsAsync("ferry", SearchMode.ExactText, 1));
        Assert.Equal(("pier.txt", SearchItemKind.VersionedRepositoryFile), (versioned.Title, versioned.Kind));
        Assert.EndsWith("trunk", versioned.Git!.BranchName);

        stop.Cancel();
        // The indexing loop has to end by cancellation; the monitor may also end normally, so its
        // cancellation is only tolerated.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => indexing);
        try { await monitoring; } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// An application source saved to a store is listed back in the reply the service sends, as
    /// the Memory session store finds its registration again when it reopens the store (its view
    /// had a null Locator, which the reply's JSON refused, so the list failed as an invalid request).
    /// </summary>
    [Fact]
    public async Task SavedApplicationSourceIsListed()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(SavedApplicationSourceIsListed))) return;
        using var scope = new ServiceScope();
        await using var store = await PostgreSqlStore.StartAsync(Path.Combine(scope.Root, "store"), default);
        var contexts = new MemoryDbContextFactory(() => new(() => store.DataSource, false));
        await new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid());
        var files = ServiceComposition.CreateSourceFileSystem();
        var catalog = new SourceCatalog(new StoreDatabase(contexts), files, new ServiceOwnedPaths(files, [Path.Combine(scope.Root, "store")]));
        var source = Guid.NewGuid();
        // An application source has no folder path; it carries a name string in the next field
        // instead.
        var saved = await catalog.SaveAsync(new SourceChange(Guid.NewGuid(),
            new SourceRegistration(source, "Harness", RegisteredSourceKind.Application, null, "taldenix.harness", new SourceExclusions([], []), false),
            null, new SourceExclusions([], [])));
        Assert.True(saved.Error is null, saved.Error?.ToString());
        // The list goes out and back through SearchJson.Options, as the service's reply does, so
        // any value those options refuse to write fails here.
        var listed = System.Text.Json.JsonSerializer.Deserialize<StorageReply<SourceList>>(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(await catalog.ListAsync(), SearchJson.Options), SearchJson.Options)!;
        Assert.True(listed.Error is null, listed.Error?.ToString());
        Assert.Equal(source, Assert.Single(listed.Value!.Sources).Registration.SourceId);
    }

    /// <summary>
    /// Two problems reported at once for one source (a watch problem whose write is slow, then a
    /// store problem) leave the store with the reason shown, the store one, not the slower write's.
    /// </summary>
    [Fact]
    public async Task ConcurrentProblemsLeaveTheShownReasonStored()
    {
        if (await ServiceScope.RanUnprivilegedAsync(nameof(ConcurrentProblemsLeaveTheShownReasonStored))) return;
        using var scope = new ServiceScope();
        await using var store = await PostgreSqlStore.StartAsync(Path.Combine(scope.Root, "store"), default);
        // AsyncLocal makes only the flow that sets it block in the factory: the watch task sets it
        // inside Task.Run, and the test's own flow still sees null.
        var hold = new AsyncLocal<ManualResetEventSlim?>();
        using var entered = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        var contexts = new MemoryDbContextFactory(() =>
        {
            // The held flow reports that it has entered, then waits until the gate opens.
            if (hold.Value is { } held) { entered.Set(); held.Wait(); }
            return new(() => store.DataSource, false);
        });
        await new SearchStoreInitializer(contexts).InitializeAsync(Guid.NewGuid());
        var id = Guid.NewGuid();
        // The source row is inserted directly; the doubled braces in the interpolated string
        // produce '{}' for exclusions.
        await using (var command = store.DataSource.CreateCommand($"INSERT INTO memory.sources(id, name, draft, kind, exclusions, revision, availability) VALUES ('{id}', 'notes', false, 1, '{{}}', 1, 0)"))
            await command.ExecuteNonQueryAsync();
        var problems = new SourceProblems(new SourceWrites(new StoreDatabase(contexts)));
        var watch = Task.Run(() => { hold.Value = gate; return problems.SetAsync(id, SourceProblems.WatchKey, "Watch lost.", default); });
        // Returns once the watch write is inside context creation, so the store problem below
        // starts while the watch write is still held.
        entered.Wait();
        var storeProblem = problems.SetAsync(id, SourceProblems.StoreKey, "Store lost.", default);
        // The store problem gets up to one second to finish or to block before the watch write is
        // released.
        await Task.WhenAny(storeProblem, Task.Delay(1000));
        gate.Set();
        await Task.WhenAll(watch, storeProblem);
        // The store problem was reported second, so its reason must be the one stored, even though
        // the held watch write completes after it.
        await using (var command = store.DataSource.CreateCommand($"SELECT unavailablereason FROM memory.sources WHERE id = '{id}'"))
            Assert.Equal("Store lost.", await command.ExecuteScalarAsync());
    }
}
