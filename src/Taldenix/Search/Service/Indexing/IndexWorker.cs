namespace Taldenix.Search.Service.Indexing;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Processing;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;

/// <summary>
/// The indexing pipeline: one resumable background pass replaces whatever a file, a memory or a message had
/// before — its chunks, its rendered display text, the query snapshot, and its embeddings. Failures are
/// recorded on the item, so a pass always ends.
/// </summary>
sealed class IndexWorker: IDisposable
{
    private readonly StoreDatabase Database;
    private readonly Taldenix.Search.Service.Processing.ContentProcessor Processing;
    private readonly ItemContent Content;
    private readonly AttachmentLinker Attachments;
    private readonly SearchLog Log;

    /// <summary>Chunks are written this many at a time, each batch in its own write and revision check.</summary>
    internal const int BatchChunks = 64;

    /// <summary>The kinds of an index item: a message's rendered display text, a memory record, and a file.</summary>
    internal const int MessageKind = 0;
    internal const int MemoryKind = 1;
    internal const int FileKind = 2;

    /// <summary>The states of an index item: waiting, indexed, or unavailable.</summary>
    internal const int Pending = 0;
    internal const int Indexed = 1;
    internal const int Unavailable = 2;

    /// <summary>The pending item indexing works on next.</summary>
    internal const string NextSql =
        """
        SELECT i.Id, i.Kind, i.MessageId, i.RecordId, coalesce(f.Path, f.RelativePath) AS "Name"
        FROM index_items i LEFT JOIN files f ON f.RecordId = i.RecordId
        WHERE i.Id = (SELECT Id FROM index_items WHERE State = @p0 ORDER BY Kind = @p1, Id LIMIT 1)
        """;

    /// <summary>How many items are waiting, for the start of a pass in the debug log.</summary>
    internal const string PendingCountSql = "SELECT count(*) AS \"Count\" FROM index_items WHERE State = @p0";

    /// <summary>The revision of an item: its record revision and the indexed file's fingerprint.</summary>
    internal const string RevisionSql =
        """
        SELECT r.Revision, f.Sha256 FROM index_items i LEFT JOIN records r ON r.Id = i.RecordId
        LEFT JOIN files f ON f.RecordId = i.RecordId WHERE i.Id = @p0
        """;

    /// <summary>Announces that there may be pending items.</summary>
    private readonly Channel<bool> wake;

    /// <summary>Announces that the previous item was committed and its removal, if any, may be checked.</summary>
    private readonly Channel<bool> committed;

    private readonly SemaphoreSlim processing;
    private readonly SemaphoreSlim changes;
    private readonly object cancellationGate;
    private CancellationTokenSource configuration;
    private int embeddingRequeuePending;

    /// <summary>Creates the indexing pipeline.</summary>
    public IndexWorker(StoreDatabase database, Taldenix.Search.Service.Processing.ContentProcessor processor,
        ItemContent content, AttachmentLinker attachments, SearchLog log)
    {
        this.Database = database;
        this.Processing = processor;
        this.Content = content;
        this.Attachments = attachments;
        this.Log = log;
        // Capacity one with dropped writes folds any number of signals into one pending wake-up,
        // so Signal never blocks.
        this.wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite
        });
        this.committed = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite
        });
        this.processing = new(1, 1);
        this.changes = new(1, 1);
        this.cancellationGate = new();
        this.configuration = new();
    }

    /// <summary>Announces to the indexing pass that there may be pending items.</summary>
    internal void Signal()
    {
        this.wake.Writer.TryWrite(true);
        // Also wakes the revision check, so a commit elsewhere is compared against the item being
        // processed.
        this.committed.Writer.TryWrite(true);
    }

    /// <summary>The background pass: indexes pending items one at a time while the embedding model is
    /// prepared alongside, checking for removals while each item is processed.</summary>
    internal async Task RunAsync(Task<bool> initialization, CancellationToken token)
    {
        using var preparationLifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Items are produced as soon as the model is downloaded and loaded; an item indexed while it is
        // still loading gets no embeddings and is indexed again once the model is ready.
        if (!initialization.IsCompleted)
        {
            this.Log.Debug("Indexing starts while the embedding model loads. Items indexed before it is ready are indexed again once it is.");
        }
        var preparation = AwaitModelAsync();
        try
        {
            this.Signal();
            // Each wake runs one full pass that lasts until no pending item is left.
            while (await this.wake.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                // Clears announcements left over from work already done.
                while (this.wake.Reader.TryRead(out _)) {}
                IndexPass pass = new();
                while (true)
                {
                    // The gate makes a configuration change wait between items and stops the item in
                    // progress at its next check, so its storage never races with the change's. The wait
                    // comes before the linked token, so a change waiting here is never cancelled.
                    await this.processing.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        await this.PrepareAsync(token).ConfigureAwait(false);
                        // The item stops between its storage passes once a change of the pipeline's
                        // configuration waits for the gate; its chunks are read from scratch afterwards.
                        CancellationTokenSource current;
                        // The link is taken under the lock, so it never pairs with a configuration
                        // source being disposed and replaced.
                        lock (this.cancellationGate) current = CancellationTokenSource.CreateLinkedTokenSource(
                            token, this.configuration.Token);
                        using var lifetime = current;
                        // Ends the pass when nothing is pending, or when a read or failure record
                        // fails, so a lasting storage error does not spin; the next signal starts
                        // a new pass.
                        if (!await this.IndexNextAsync(lifetime.Token, pass).ConfigureAwait(false)) break;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // A configuration change waits for the gate; the item is indexed again once it is done.
                    }
                    finally
                    {
                        this.processing.Release();
                    }
                }
                // A pass that found nothing waiting says nothing, so an idle log does not grow.
                if (pass.Started)
                    this.Log.Debug($"Indexing pass ended in {pass.Elapsed.TotalSeconds:0.0} s: {pass.Indexed} indexed, "
                        + $"{pass.Unavailable} unavailable, {pass.Failed} failed, {pass.Discarded} changed while indexed.");
            }
        }
        finally
        {
            // Cancelling first lets the preparation observe its own cancellation before completing.
            await preparationLifetime.CancelAsync().ConfigureAwait(false);
            await preparation.ConfigureAwait(false);
        }

        async Task AwaitModelAsync()
        {
            try
            {
                if (!await initialization.WaitAsync(preparationLifetime.Token).ConfigureAwait(false))
                {
                    this.Log.Debug("Indexing goes on without embeddings: the embedding model could not be prepared.");
                    return;
                }
                // The flag is set before the signal, so the pass that the signal wakes already
                // sees it in PrepareAsync.
                Interlocked.Exchange(ref this.embeddingRequeuePending, 1);
                this.Signal();
            }
            catch (OperationCanceledException) when (preparationLifetime.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>Requeues the items indexed without embeddings once the model is ready, and links the queued
    /// message attachments. Both run before the next item.</summary>
    private async Task PrepareAsync(CancellationToken token)
    {
        // Takes the flag and clears it in one step, so a readiness signal that arrives during the
        // requeue sets it again and is not lost.
        if (Interlocked.Exchange(ref this.embeddingRequeuePending, 0) != 0)
        {
            try
            {
                int requeued = await this.RequeueEmbeddingsAsync(token).ConfigureAwait(false);
                this.Log.Debug($"The embedding model is ready. {requeued} items indexed without it are indexed again.");
            }
            catch (Exception error) when (WorkFailure.Is(error, token))
            {
                // Sets the flag back after a failure, so the requeue is tried again before the
                // next item instead of being dropped.
                Interlocked.Exchange(ref this.embeddingRequeuePending, 1);
                this.Log.Error("Indexing could not set the items indexed without the embedding model pending; it tries again before the next item.", error);
            }
        }
        // Links blobs copied while indexing was unavailable before the next item.
        try
        {
            if (await this.Attachments.DrainAsync(token).ConfigureAwait(false))
            {
                this.Log.Debug("Indexing linked the queued message attachments.");
            }
        }
        catch (Exception error) when (WorkFailure.Is(error, token))
        {
            this.Log.Error("Linking the queued message attachments failed; it is tried again before the next item.", error);
        }
    }

    /// <summary>Marks every item indexed without embeddings pending, so the next pass indexes it with them.</summary>
    private async Task<int> RequeueEmbeddingsAsync(CancellationToken token)
    {
        const string reason = "Embedding processing is unavailable.";
        var written = await this.Database.WriteAsync(async db =>
        {
            // Matches by the stored reason text, so only items marked unavailable for lack of
            // embeddings are requeued, and unavailable items with other reasons stay as they are.
            int changed = await db.ExecuteAsync(
                "UPDATE index_items SET State=@p1, Reason=NULL WHERE State=@p2 AND strpos(Reason,@p0)>0",
                reason, Pending, Unavailable).ConfigureAwait(false);
            db.SearchChanged = changed != 0;
            return changed;
        }, token).ConfigureAwait(false);
        if (written.Error is not null) throw new IOException(written.Error.Message);
        return written.Value;
    }

    /// <summary>Marks unavailable files of the given media type families pending again, so the next pass
    /// indexes them again.</summary>
    internal async Task<int> RequeueUnavailableFilesAsync(IReadOnlyList<string> prefixes, CancellationToken token)
    {
        int requeued = await this.ChangeConfigurationAsync(async () =>
        {
            var written = await this.Database.WriteAsync(async db =>
            {
                // Parameters @p0 to @p2 hold the fixed values, so the prefixes start at @p3; two
                // prefixes give "LIKE @p3 OR LIKE @p4".
                string match = string.Join(" OR ", prefixes.Select((_, index) => $"lower(MediaType) LIKE @p{index + 3}"));
                int changed = await db.ExecuteAsync(
                    $"""
                    UPDATE index_items SET State=@p0, Reason=NULL WHERE Kind=@p2 AND State=@p1 AND RecordId IN
                        (SELECT RecordId FROM files WHERE {match})
                    """, [Pending, Unavailable, FileKind, .. prefixes.Select(prefix => prefix + "%")]).ConfigureAwait(false);
                db.SearchChanged = changed != 0;
                return changed;
            }, token).ConfigureAwait(false);
            if (written.Error is not null) throw new IOException(written.Error.Message);
            return written.Value;
        }, token).ConfigureAwait(false);
        this.Log.Debug($"{requeued} unavailable files of the types {string.Join(", ", prefixes)} are indexed again.");
        return requeued;
    }

    /// <summary>Changes the processing configuration: waits for the pass between its items, stops the item
    /// in progress at its next check of the configuration, and runs the change while the pass is held
    /// still, so the change never runs while it is processing content.</summary>
    internal async Task<T> ChangeConfigurationAsync<T>(Func<Task<T>> change, CancellationToken token)
    {
        await this.changes.WaitAsync(token).ConfigureAwait(false);
        bool acquired = false;
        try
        {
            this.Log.Debug("Indexing pauses for a processing configuration change.");
            // Cancels the current item before waiting for the gate, so the wait ends at the item's
            // next check and not after all of its processing.
            await this.configuration.CancelAsync().ConfigureAwait(false);
            await this.processing.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            // Processing already waits on the pass, so the change touches a store nothing else uses.
            return await change().ConfigureAwait(false);
        }
        finally
        {
            // The source is replaced under the lock the pass takes when it links a new item, so no
            // item ever links to a disposed source.
            lock (this.cancellationGate)
            {
                this.configuration.Dispose();
                this.configuration = new();
            }
            // Releases the gate only if it was taken, since a cancelled wait holds nothing to give
            // back.
            if (acquired) this.processing.Release();
            this.changes.Release();
            this.Log.Debug("Indexing resumes after the processing configuration change.");
            // Wakes the pass, since items requeued or stopped by the change are waiting.
            this.Signal();
        }
    }

    public void Dispose()
    {
        this.configuration.Dispose();
        this.processing.Dispose();
        this.changes.Dispose();
    }

    /// <summary>Indexes one pending item and reports whether there was one.</summary>
    internal async Task<bool> IndexNextAsync(CancellationToken token, IndexPass? pass = null)
    {
        pass ??= new();
        ItemWork? item = null;
        long started = Stopwatch.GetTimestamp();
        try
        {
            // Removes announcements accumulated while this worker was away from the queue.
            while (this.committed.Reader.TryRead(out _)) {}
            item = await this.ReadNextAsync(pass, token).ConfigureAwait(false);
            if (item is null) return false;
            item.Stage = "processing it";
            IndexPublication? publication;
            if (item.Input is null)
            {
                // A missing original is published as unavailable with no chunks, so its old chunks
                // are removed and the pass moves on.
                publication = new(Array.Empty<IndexChunk>(), "The original file is missing.");
            }
            else
            {
                publication = await this.ProcessWhileCurrentAsync(item, item.Input, token).ConfigureAwait(false);
            }
            // Null means the revision check stopped the processing; nothing is written and the
            // item stays pending under its new revision.
            if (publication is null)
            {
                // The file was changed or removed while it was processed; the next pass indexes it if needed.
                pass.Discarded++;
                this.Log.Debug($"Indexing {item.Name} stopped: it was removed or changed while it was processed.");
            }
            else
            {
                item.Stage = "saving it";
                if (await this.PublishAsync(item, publication, token).ConfigureAwait(false))
                {
                    string? failure = publication.UnavailableReason;
                    if (failure is null)
                    {
                        pass.Indexed++;
                        this.Log.Debug($"Indexed {item.Name} ({item.Size}, {publication.Chunks.Count} chunks) in {Milliseconds(started)} ms.");
                    }
                    else
                    {
                        pass.Unavailable++;
                        this.Log.Error($"Recorded {item.Name} ({item.Size}) as unavailable in {Milliseconds(started)} ms: {failure}");
                    }
                }
                else
                {
                    // The file changed while it was being indexed; the next pass indexes it again.
                    pass.Discarded++;
                    this.Log.Debug($"Indexing {item.Name} stopped: it changed while it was indexed, and it is indexed again.");
                }
            }
            return true;
        }
        catch (Exception error) when (WorkFailure.Is(error, token))
        {
            // With no item, there is nothing to mark unavailable, so the pass ends and waits for
            // the next signal.
            if (item is null)
            {
                this.Log.Error("Indexing could not read the next pending item; it tries again after the next change.", error);
                return false;
            }
            this.Log.Error($"Indexing {item.Name} failed while {item.Stage}; it is recorded as unavailable.", error);
            try
            {
                // Recording the failure goes through the same revision check, so an item that
                // changed meanwhile is left pending and not marked unavailable.
                await this.PublishAsync(item, new(Array.Empty<IndexChunk>(), $"Indexing failed while {item.Stage}: {error.Message}"), token).ConfigureAwait(false);
            }
            catch (Exception stored) when (WorkFailure.Is(stored, token))
            {
                this.Log.Error($"Indexing could not record the failure of {item.Name}; it tries again after the next change.", stored);
                return false;
            }
            pass.Failed++;
            return true;
        }
    }

    /// <summary>Runs the processing under a lifetime that is cancelled when a commit changes the revision of
    /// its item.</summary>
    private async Task<IndexPublication?> ProcessWhileCurrentAsync(ItemWork item, IndexInput input,
        CancellationToken token)
    {
        using var current = CancellationTokenSource.CreateLinkedTokenSource(token);
        var wait = this.StopWhenRemovedAsync(item, current);
        try
        {
            return await this.Processing.ProcessAsync(input, current.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // The item was removed or changed while it was processed.
            return null;
        }
        finally
        {
            // Stops the revision check once processing ends, and waits for it, so it never
            // outlives the source disposed when this method returns.
            await current.CancelAsync().ConfigureAwait(false);
            await wait.ConfigureAwait(false);
        }
    }

    /// <summary>Cancels the processing when a commit elsewhere changes its item, checked after each publication.</summary>
    private async Task StopWhenRemovedAsync(ItemWork item, CancellationTokenSource processing)
    {
        try
        {
            // Runs one revision check per commit signal; a failed check ends the watch and
            // processing goes on to completion.
            while (await this.committed.Reader.WaitToReadAsync(processing.Token).ConfigureAwait(false))
            {
                while (this.committed.Reader.TryRead(out _)) {}
                string? revision;
                await using (var db = await this.Database.ReadAsync(processing.Token).ConfigureAwait(false))
                    revision = await RevisionAsync(db, item.Id).ConfigureAwait(false);
                // The stored revision is the record revision and file hash joined; a removed item
                // reads null and so differs too.
                if (revision != item.Revision)
                {
                    await processing.CancelAsync().ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (processing.IsCancellationRequested)
        {
            // The processing finished first.
        }
        catch (Exception error) when (WorkFailure.Is(error, processing.Token))
        {
            this.Log.Error($"Indexing could not check whether {item.Name} was removed while it was processed; it goes on.", error);
        }
    }

    private static long Milliseconds(long started) => (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>Finds the next pending item and copies out everything its processing needs; a file's original
    /// is read after the storage is released.</summary>
    private async Task<ItemWork?> ReadNextAsync(IndexPass pass, CancellationToken token)
    {
        ItemWork work;
        IndexedFile file;
        await using (var db = await this.Database.ReadAsync(token).ConfigureAwait(false))
        {
            // Files sort after messages and memories because false orders before true, and items
            // of the same group go in id order.
            var next = await db.OneAsync(NextSql, Pending, FileKind).ConfigureAwait(false);
            if (next is null) return null;
            if (!pass.Started)
            {
                pass.Start();
                var pending = await db.OneAsync(PendingCountSql, Pending).ConfigureAwait(false);
                this.Log.Debug($"Indexing pass started: {pending!.Number("Count")} items pending.");
            }
            long id = next.Number("Id");
            int kind = (int)next.Number("Kind");
            string name = kind switch
            {
                MessageKind => $"message {next.Text("MessageId")}",
                MemoryKind => $"memory {next.Text("RecordId")}",
                _ => $"file {next.Text("Name")}"
            };
            // A missing revision becomes an empty string, so an item whose row is gone compares
            // unequal later and is never published.
            work = new ItemWork(id, kind, name, await RevisionAsync(db, id).ConfigureAwait(false) ?? "");
            // Message and memory text has no source location, so every location field stays null.
            var location = new SourceLocation(null, null, null, null, null, null, null);
            switch (kind)
            {
                case MessageKind:
                    string? text = await ItemContent.MessageTextAsync(db, next.Id("MessageId")).ConfigureAwait(false);
                    work.Input = new(string.Empty, "text/plain", location, text ?? string.Empty, null, null, null);
                    return work;
                case MemoryKind:
                    var memory = await db.OneAsync("SELECT Title, Text, Revision FROM records WHERE Id = @p0", next.Id("RecordId")).ConfigureAwait(false)
                        ?? throw new InvalidDataException("The memory record is missing.");
                    work.Title = memory.Text("Title");
                    work.RecordRevision = memory.Number("Revision");
                    work.Input = new(work.Title, "text/plain", location, memory.Text("Text") ?? string.Empty, null, null, null);
                    return work;
                default:
                    var row = await db.OneAsync(
                        """
                        SELECT f.recordid AS "RecordId", r.title AS "Title", r.revision AS "Revision", f.mediatype AS "MediaType",
                            f.bytelength AS "ByteLength", f.sha256 AS "Sha256", f.path AS "Path", f.relativepath AS "RelativePath",
                            f.gitobjectid AS "GitObjectId",
                            (SELECT w.path FROM git_worktrees w WHERE w.repositoryid = f.repositoryid ORDER BY w.path LIMIT 1) AS "WorktreePath",
                            f.transcript AS "Transcript"
                        FROM files f JOIN records r ON r.id = f.recordid
                        WHERE f.recordid = @p0
                        """, next.Id("RecordId")).ConfigureAwait(false)
                        ?? throw new InvalidDataException("The file record is missing.");
                    file = IndexedFile.From(row);
                    work.Title = file.Title;
                    work.RecordRevision = file.Revision;
                    break;
            }
        }
        // The original is read after the read transaction is closed, so a large blob read does not
        // hold the storage open.
        byte[]? original;
        await using (var blobs = this.Content.OpenBlobs())
        {
            original = await this.Content.OriginalAsync(file, blobs, token).ConfigureAwait(false);
        }
        // A null original leaves Input null, which IndexNextAsync publishes as a missing-original
        // record.
        work.Input = original is null ? null : file.Input(original);
        return work;
    }

    private static async Task<string?> RevisionAsync(StoreTransaction db, long itemId)
    {
        var row = await db.OneAsync(RevisionSql, itemId).ConfigureAwait(false);
        // The file hash is null for non-file items, so their revision is just the record revision
        // followed by a slash.
        return row is null ? null : $"{row["Revision"]}/{row.Text("Sha256")}";
    }

    /// <summary>Replaces the previous chunks of an item in batches, and marks it indexed or unavailable in the
    /// final one, all conditioned on the item still being at the revision it was processed at. The item's
    /// records row is locked before each check, so a writer that changed the item meanwhile wins.</summary>
    private async Task<bool> PublishAsync(ItemWork item, IndexPublication publication, CancellationToken token)
    {
        // Rounds up to whole batches, with at least one: 130 chunks make 3 batches of 64, 64 and
        // 2, and zero chunks still make 1 batch, so the old chunks are always deleted and the
        // item's state is always written.
        int batches = Math.Max(1, (publication.Chunks.Count + BatchChunks - 1) / BatchChunks);
        for (int batch = 0; batch < batches; batch++)
        {
            // Copies the loop counter so the write callback sees this batch's index even if it
            // runs after the loop moves on.
            int first = batch;
            var written = await this.Database.WriteAsync(async db =>
            {
                // Locking the records row first makes a concurrent writer of the same item either
                // finish before the revision check below or wait until this batch commits, so a
                // change is never missed between the check and the write.
                await db.OneAsync("SELECT r.Id FROM index_items i JOIN records r ON r.Id = i.RecordId WHERE i.Id = @p0 FOR UPDATE OF r", item.Id).ConfigureAwait(false);
                if (await RevisionAsync(db, item.Id).ConfigureAwait(false) != item.Revision) return false;
                // Old chunks go only in the first batch; later batches append to it, and a
                // revision mismatch in a later batch stops the publication with a partial chunk
                // set while the item stays pending, so a later pass replaces it whole.
                if (first == 0) await db.ExecuteAsync("DELETE FROM index_chunks WHERE ItemId = @p0", item.Id).ConfigureAwait(false);
                foreach (var chunk in publication.Chunks.Skip(first * BatchChunks).Take(BatchChunks))
                    await InsertChunkAsync(db, item, chunk).ConfigureAwait(false);
                // The state changes only in the final batch, so an item is never marked indexed
                // while its chunks are still being written.
                if (first == batches - 1)
                {
                    await db.ExecuteAsync(
                        "UPDATE index_items SET State = @p1, Reason = @p2, IndexedRevision = @p3 WHERE Id = @p0",
                        item.Id, publication.UnavailableReason is null ? Indexed : Unavailable, publication.UnavailableReason, item.RecordRevision).ConfigureAwait(false);
                    // Message items never get a title snapshot, and a null title leaves the
                    // previous name row in place.
                    if (item.Kind != MessageKind && item.Title is not null) await ReplaceNameAsync(db, item.Id, item.Title).ConfigureAwait(false);
                }
                // Set on every batch that reaches this point, since each batch commits chunks that
                // search can see.
                db.SearchChanged = true;
                return true;
            }, token).ConfigureAwait(false);
            // A storage error becomes an exception, so the caller records the item as failed and
            // does not treat it as changed.
            if (written.Error is not null) throw new IOException(written.Error.Message);
            if (!written.Value) return false;
        }
        return true;
    }

    /// <summary>The title match snapshot: lowercased, with NUL separators to blank.</summary>
    internal static string SearchName(string title) => title.ToLowerInvariant().Replace('\0', ' ');

    /// <summary>The passage match snapshot: NUL separators blanked.</summary>
    internal static string SearchText(string passage) => passage.Replace('\0', ' ');

    private static async Task ReplaceNameAsync(StoreTransaction db, long itemId, string title)
    {
        // Deletes before inserting, so each item keeps at most one name row however often it is
        // reindexed.
        await db.ExecuteAsync("DELETE FROM index_names WHERE itemid = @p0", itemId).ConfigureAwait(false);
        await db.ExecuteAsync("INSERT INTO index_names(itemid, searchname) VALUES(@p0, @p1)", itemId, new PostgreSqlText(SearchName(title))).ConfigureAwait(false);
    }

    private static async Task InsertChunkAsync(StoreTransaction db, ItemWork item, IndexChunk chunk)
    {
        bool excerpt = item.Kind == FileKind;
        // Only a file chunk stores its excerpt as display text; other chunks leave it NULL.
        var row = await db.OneAsync(
            "INSERT INTO index_chunks(ItemId, MatchKind, StartByte, ByteLength, Excerpt, Location) VALUES(@p0, @p1, @p2, @p3, @p4, @p5) RETURNING Id AS \"Id\"",
            item.Id, (int)chunk.Match, chunk.StartByte, chunk.ByteLength,
            excerpt ? chunk.Excerpt : null,
            JsonSerializer.Serialize(chunk.Location, SearchJson.Options)).ConfigureAwait(false);
        long id = row!.Number("Id");
        // Keyword entries depend only on the excerpt, so a chunk can have them without a vector.
        if (chunk.Excerpt is not null)
            await db.ExecuteAsync("INSERT INTO index_terms(chunkid, searchtext) VALUES(@p0, @p1)", id, new PostgreSqlText(SearchText(chunk.Excerpt))).ConfigureAwait(false);
        // The embedding is stored normalized, so similarity search works on the inner product alone; a vector
        // with the wrong dimensions, non-finite values, or no model fingerprint is not stored, and the chunk
        // keeps its keyword entries.
        float[]? vector = chunk.Vector;
        if (vector is null) return;
        // The sum is taken in double, so squaring large float components does not overflow before
        // the root.
        double magnitude = Math.Sqrt(vector.Sum(v => (double)v * v));
        // Only 768-component vectors are stored; a zero vector has no direction to normalize, so
        // it is skipped along with non-finite ones.
        if (vector.Length != 768 || magnitude <= 0
            || !vector.All(float.IsFinite) || string.IsNullOrWhiteSpace(chunk.ModelFingerprint)) return;
        // The vector is stored as its normalized components, used directly without rounding.
        var blob = new byte[vector.Length * 4];
        for (int index = 0; index < vector.Length; index++)
            BinaryPrimitives.WriteSingleLittleEndian(blob.AsSpan(index * 4), (float)(vector[index] / magnitude));
        await db.ExecuteAsync("INSERT INTO index_vectors(ChunkId, Model, Vector) VALUES(@p0, @p1, @p2)", id, chunk.ModelFingerprint, blob).ConfigureAwait(false);
    }

    /// <summary>A pending item's identity and the content it is indexed from.</summary>
    private sealed class ItemWork(long id, int kind, string name, string revision)
    {
        internal long Id {
            get;
        } = id;
        internal int Kind {
            get;
        } = kind;
        internal string Name {
            get;
        } = name;
        internal string Revision {
            get;
        } = revision;
        internal string? Title {
            get; set;
        }
        internal long? RecordRevision {
            get; set;
        }
        internal IndexInput? Input {
            get; set;
        }
        /// <summary>What the worker was doing, for the log when the item fails.</summary>
        internal string Stage {
            get; set;
        } = "reading it";
        /// <summary>The media type and size, for the log; shown only once the original is read.</summary>
        internal string Size => this.Input is IndexInput input
            ? $"{input.MediaType}, {input.Bytes?.Length ?? System.Text.Encoding.UTF8.GetByteCount(input.Text ?? string.Empty)} bytes"
            : "no original";
    }
}
