/*
 * Reads and updates the single store_identity row that holds a processing revision and the OCR
 * language list. A read opens a read connection, maps the row, and turns a DbException into an
 * unavailable reply. A save runs inside the index worker's configuration-change call and the
 * database's mutation call, keyed by the change's MutationId and its serialized form. The save
 * checks the expected revision, merges the added and removed languages, and checks them against
 * the text engine's installed set. It then bumps the revision and, when the language set really
 * changed, resets index items for image and PDF files. Language listing passes straight through to
 * the text engine.
 */
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Storage;
using System.Data.Common;
using System.Text.Json;

namespace Taldenix.Search.Service.Processing;

/// <summary>Revisioned Image and PDF text-recognition settings.</summary>
internal sealed class ProcessingConfigurationStore
{
    private readonly StoreDatabase _database;
    private readonly ITextRecognitionEngine _text;
    private readonly IndexWorker _indexer;

    /// <summary>Creates a processing-settings store.</summary>
    public ProcessingConfigurationStore(
        StoreDatabase database,
        ITextRecognitionEngine text,
        IndexWorker indexer)
    {
        _database = database;
        _text = text;
        _indexer = indexer;
    }

    /// <summary>Reads revision and OCR languages.</summary>
    public async Task<StorageReply<ProcessingConfiguration>> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var db = await _database.ReadAsync(cancellationToken).ConfigureAwait(false);
            // The finally disposes the connection even when the row read or JSON parsing throws;
            // only DbException is turned into a reply, so other exceptions propagate.
            try
            {
                var row = await db.OneAsync(
                    "SELECT ProcessingRevision,OcrLanguages FROM store_identity WHERE Singleton=1").ConfigureAwait(false);
                return new StorageReply<ProcessingConfiguration>(new ProcessingConfiguration(
                    row.Number("ProcessingRevision"), row.Json<string[]>("OcrLanguages")));
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (DbException exception)
        {
            return new StorageReply<ProcessingConfiguration>(null, Errors.Unavailable(exception));
        }
    }

    /// <summary>Changes OCR languages and queues supported files.</summary>
    public Task<StorageReply<ProcessingConfiguration>> SaveAsync(
        ProcessingChange change,
        CancellationToken cancellationToken = default)
    {
        return _indexer.ChangeConfigurationAsync(() => _database.MutateAsync(
            change.MutationId,
            JsonSerializer.SerializeToUtf8Bytes(change, SearchJson.Options),
            async db =>
            {
                // A null list fails validation before any row is read.
                Errors.Require(change.AddOcrLanguages is not null && change.RemoveOcrLanguages is not null, "ocrLanguages");
                var row = await db.OneAsync(
                    "SELECT ProcessingRevision,OcrLanguages FROM store_identity WHERE Singleton=1").ConfigureAwait(false);
                // This is an optimistic check. A caller that read revision 4 must send
                // ExpectedRevision 4, and if another save already moved it to 5, Conflict is
                // thrown and nothing is written.
                if (row.Number("ProcessingRevision") != change.ExpectedRevision)
                    throw Errors.Fail(StorageErrorKind.Conflict);
                var current = new ProcessingConfiguration(row.Number("ProcessingRevision"),
                    row.Json<string[]>("OcrLanguages"));
                var add = change.AddOcrLanguages;
                var remove = change.RemoveOcrLanguages;
                Errors.Require(add.Concat(remove).All(name => !string.IsNullOrWhiteSpace(name)), "ocrLanguages");
                // A name in both lists is rejected, because otherwise the Except then Union below
                // would quietly let the add win.
                Errors.Require(!add.Intersect(remove, StringComparer.Ordinal).Any(), "ocrLanguages");
                // With current [eng, deu], remove [deu] and add [fra], Except gives [eng], Union
                // gives [eng, fra], and ordinal ordering keeps [eng, fra]. Ordinal comparison
                // treats names that differ only in case as different languages.
                var languages = current.OcrLanguages.Except(remove, StringComparer.Ordinal)
                    .Union(add, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
                var installed = (await _text.ListLanguagesAsync(cancellationToken)
                    .ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal);
                // Removing every language, or ending with any name the engine does not report as
                // installed, is refused.
                if (languages.Length == 0 || languages.Any(language => !installed.Contains(language)))
                    throw new StorageFailure(new StorageError(StorageErrorKind.Validation,
                        "Select at least one installed OCR language.", "ocrLanguages"));
                // The stored list is sorted the same way first, so the same members stored in
                // another order count as unchanged.
                var changed = !languages.SequenceEqual(
                    current.OcrLanguages.Order(StringComparer.Ordinal), StringComparer.Ordinal);
                // The revision goes up even when nothing changed, for example when both lists are
                // empty.
                var revision = current.Revision + 1;
                await db.ExecuteAsync(
                    "UPDATE store_identity SET ProcessingRevision=@p0,OcrLanguages=@p1 WHERE Singleton=1",
                    revision,
                    JsonSerializer.Serialize(languages, SearchJson.Options)).ConfigureAwait(false);
                // Only a real change touches index items: Kind 2 items of files whose lower-cased
                // media type starts with image/ or application/pdf get State 0 and a null Reason.
                if (changed)
                    await db.ExecuteAsync(
                        """
    UPDATE index_items SET State=0, Reason=NULL WHERE Kind=2 AND RecordId IN (SELECT RecordId FROM files
    WHERE lower(MediaType) LIKE 'image/%' OR lower(MediaType) LIKE 'application/pdf%')
    """).ConfigureAwait(false);
                // This is set on every successful save, changed or not.
                db.SearchChanged = true;
                return new ProcessingConfiguration(revision, languages);
            }, cancellationToken), cancellationToken);
    }

    /// <summary>Lists installed OCR languages.</summary>
    public async Task<StorageReply<IReadOnlyList<string>>> ListLanguagesAsync(
        CancellationToken cancellationToken = default)
    {
        return new StorageReply<IReadOnlyList<string>>(
            await _text.ListLanguagesAsync(cancellationToken).ConfigureAwait(false));
    }
}
