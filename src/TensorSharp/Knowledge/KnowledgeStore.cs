using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace TensorSharp.Knowledge;

/// <summary>A durable, process-safe, accurate lexical+dense knowledge store.</summary>
public sealed class KnowledgeStore : IDisposable
{
    /// <summary>
    /// Stamped into every document manifest by PrepareAsync; Load rejects any manifest whose Schema
    /// differs.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// Shared by manifest reads and writes, so both sides use the same compact JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };
    /// <summary>
    /// Dropped from query terms before scoring unless every term is one of them. Tokens are
    /// lowercased by Tokenize and compared ordinally, so entries must be lowercase. CJK text is
    /// tokenized into single characters and two-character bigrams, which is why the Chinese entries
    /// here are one or two characters long.
    /// </summary>
    private static readonly HashSet<string> QueryFunctionWords = new(
        "a an and are as at be been being but by can could did do does doing for from had has have how i if in into is it its may me might my of on or our ours should so than that the their them then there these they this those to too us was we were what when where which who why will with would you your 的 了 和 是 在 有 与 及 哪个 什么 如何 怎么 其中 这个 那个 一个 以及 还有 是否 我们 你们 他们 它们 请问 比较"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Image, audio and video words mark a query as asking for one media kind in RequestedMedia.
    /// When media is requested they are also kept out of the anchor terms.
    /// </summary>
    private static readonly HashSet<string> ImageQueryTerms = new(
        "image images picture pictures photo photos photograph photographs poster posters banner banners illustration illustrations screenshot screenshots artwork"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Audio words; RequestedMedia returns null when more than one media kind is named.
    /// </summary>
    private static readonly HashSet<string> AudioQueryTerms = new(
        "audio sound sounds podcast podcasts music song songs"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Video words, checked together with the image and audio sets.
    /// </summary>
    private static readonly HashSet<string> VideoQueryTerms = new(
        "video videos movie movies footage"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Words that signal a retrieval request. They let a media request win over a question word,
    /// and they are never anchors when media is requested.
    /// </summary>
    private static readonly HashSet<string> QueryRequestWords = new(
        "please find search looking look locate show fetch retrieve"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Concept words mean the query is about media technology, such as "image encoder", rather than
    /// asking for media files, so RequestedMedia then returns null before any other check.
    /// </summary>
    private static readonly HashSet<string> MediaConceptTerms = new(
        "encode encoding encoder encoders decode decoding decoder decoders generation generator generators model models api implementation documentation docs guide manual tutorial processing inference"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Question words. Without a request word, a question turns off the media preference.
    /// </summary>
    private static readonly HashSet<string> QueryQuestionWords = new(
        "how why what explain describe support supports use uses work works"
            .Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Absolute form of the constructor's root. Every storage path is built from it.
    /// </summary>
    private readonly string _root;
    private readonly IKnowledgeExtractor _extractor;
    private readonly IKnowledgeEmbeddingProvider? _embeddings;
    /// <summary>
    /// Captured once at construction. VerifyEmbeddingIdentity compares the provider's current
    /// values against these two fields before each embedding call.
    /// </summary>
    private readonly string? _embeddingModelId;
    private readonly int _embeddingDimensions;
    private readonly KnowledgeOptions _options;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second store opened on the same
    /// directory fails while this one is open.
    /// </summary>
    private readonly FileStream _writerLock;

    // Serializes mutations. Idempotent API retries/cancellations can race, so an unwaited count check is unsafe.
    private readonly SemaphoreSlim _mutations = new(1, 1);
    /// <summary>
    /// Guards every dictionary and counter below. It is only held for synchronous sections, never
    /// across an await.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Collection ID to manifest. A collection that is missing from this map makes every lookup
    /// into it throw KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, KnowledgeCollection> _collections = new(StringComparer.Ordinal);
    /// <summary>
    /// Document ID to its current stored version, chunks included.
    /// </summary>
    private readonly Dictionary<string, StoredDocument> _documents = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by collection and relative path (or file name when there is none). ImportAsync uses it
    /// to decide between a new document and a replacement.
    /// </summary>
    private readonly Dictionary<(string CollectionId, string Name), StoredDocument> _documentsByName = [];
    /// <summary>
    /// Chunk keys per collection, used to restrict searches to the selected collections and to
    /// count them.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _collectionChunks = new(StringComparer.Ordinal);
    /// <summary>
    /// Sum of chunk token lengths per collection. Divided by the chunk count, it gives the average
    /// length used in length normalization.
    /// </summary>
    private readonly Dictionary<string, long> _collectionTokenCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference count per content hash. An original is deleted only once no document version uses
    /// its hash.
    /// </summary>
    private readonly Dictionary<string, int> _objectReferences = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IndexedChunk> _chunks = new(StringComparer.Ordinal);
    /// <summary>
    /// Inverted index: term to chunk key to term frequency within that chunk.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _postings = new(StringComparer.Ordinal);
    private bool _disposed;
    /// <summary>
    /// Number of searches in flight. Dispose waits until it is zero.
    /// </summary>
    private int _activeSearches;
    /// <summary>
    /// Sum of SizeBytes of indexed documents, checked against MaxStoredBytes on import.
    /// </summary>
    private long _storedBytes;

    /// <summary>Effective limits and behavior for this process.</summary>
    public KnowledgeOptions Options => _options;

    /// <summary>Whether a stable dense embedding provider is enabled for this process.</summary>
    public bool IsEmbeddingEnabled => _embeddings is not null;

    /// <summary>Stable provider identity used by dense vectors.</summary>
    public string? EmbeddingModelId => _embeddingModelId;

    /// <summary>Opens an exclusive store directory and verifies persisted manifests/references.</summary>
    public KnowledgeStore(string root, IKnowledgeExtractor extractor,
        IKnowledgeEmbeddingProvider? embeddings = null, KnowledgeOptions? options = null)
    {
        // Options and the embedding identity are validated before any directory is created, so
        // invalid arguments leave the file system untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _embeddings = embeddings;
        _options = options ?? new KnowledgeOptions();
        ValidateOptions(_options);
        // A provider must report a non-blank model ID of at most 1000 characters and 1–65536
        // dimensions. The same bounds are applied to stored vectors in Load.
        if (embeddings is not null && (
            string.IsNullOrWhiteSpace(embeddings.ModelId) || embeddings.ModelId.Length > 1000 ||
            embeddings.Dimensions is <= 0 or > 65_536))
            throw new ArgumentException("Embedding providers need a stable model identity and 1–65536 dimensions.", nameof(embeddings));
        _embeddingModelId = embeddings?.ModelId;
        _embeddingDimensions = embeddings?.Dimensions ?? 0;
        // The full path is fixed once here, so every later path helper combines from the same
        // absolute root.
        _root = Path.GetFullPath(root);
        Directory.CreateDirectory(_root);
        // RejectLink reads file attributes, which throws for a missing path. That is why the root
        // is created first and the lock file is only checked when it already exists.
        RejectLink(_root);
        string lockPath = Path.Combine(_root, "writer.lock");
        if (File.Exists(lockPath)) RejectLink(lockPath);
        // OpenOrCreate with no sharing acts as the process-level lock. The handle stays open for
        // the whole life of the store.
        _writerLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Any failure while loading disposes the lock handle before rethrowing, so a failed open
        // does not keep the directory locked.
        try
        {
            // These four subdirectories must exist before Load enumerates them and before uploads
            // or manifests are staged.
            foreach (string directory in new[] { "collections", "documents", "objects", "staging" })
            {
                string path = Path.Combine(_root, directory);
                Directory.CreateDirectory(path);
                RejectLink(path);
            }
            // Load fills the maps first. Object cleanup runs after it because
            // CollectUnreferencedObjects decides what to keep from the loaded documents.
            Load();
            // Incomplete private uploads are unreachable after a crash.
            foreach (string file in Directory.EnumerateFiles(Path.Combine(_root, "staging"))) File.Delete(file);
            // Removes originals left behind when a crash came between moving an upload into
            // objects and committing its manifest.
            CollectUnreferencedObjects();
        }
        catch
        {
            _writerLock.Dispose();
            throw;
        }
    }

    /// <summary>Creates a durable collection.</summary>
    public async Task<KnowledgeCollection> CreateCollectionAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        // Names are trimmed when stored, but the length and blank checks use the untrimmed input.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200)
            throw new ArgumentException("Collection name must contain 1–200 characters.", nameof(name));
        if (description?.Length > 4000) throw new ArgumentException("Collection description exceeds 4000 characters.", nameof(description));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            lock (_sync)
            {
                // The count is checked while holding the mutation semaphore, so two concurrent
                // creates cannot both pass the limit.
                if (_collections.Count >= _options.MaxCollections) throw new KnowledgeLimitException("Collection limit reached.");
            }
            // The ID is a Guid in "N" format, 32 lowercase hex characters, which is the shape
            // ValidateId requires everywhere.
            var collection = new KnowledgeCollection(Guid.NewGuid().ToString("N"), name.Trim(), description, DateTimeOffset.UtcNow);
            // The manifest is written before the map is updated, so a failed or cancelled write
            // leaves the collection absent from memory.
            await WriteJsonAtomicAsync(CollectionPath(collection.Id), collection, cancellationToken).ConfigureAwait(false);
            lock (_sync) _collections.Add(collection.Id, collection);
            return collection;
        }
        finally { _mutations.Release(); }
    }

    /// <summary>Lists collections in creation order.</summary>
    public IReadOnlyList<KnowledgeCollection> ListCollections()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            // Sorted by CreatedAt into a new array, so callers get a snapshot that later mutations
            // do not change.
            return _collections.Values.OrderBy(c => c.CreatedAt).ToArray();
        }
    }

    /// <summary>Renames a collection without changing indexed content or references.</summary>
    public async Task<KnowledgeCollection> RenameCollectionAsync(string collectionId, string name, CancellationToken cancellationToken = default)
    {
        ValidateId(collectionId, nameof(collectionId));
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200)
            throw new ArgumentException("Collection name must contain 1–200 characters.", nameof(name));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            KnowledgeCollection renamed;
            // The with-expression builds a changed copy. The map keeps the old record until the
            // new manifest is on disk.
            lock (_sync) { ThrowIfDisposed(); RequireCollection(collectionId); renamed = _collections[collectionId] with { Name = name.Trim() }; }
            await WriteJsonAtomicAsync(CollectionPath(collectionId), renamed, cancellationToken).ConfigureAwait(false);
            lock (_sync) _collections[collectionId] = renamed;
            return renamed;
        }
        finally { _mutations.Release(); }
    }

    /// <summary>Lists documents in deterministic relative-path order.</summary>
    public IReadOnlyList<KnowledgeDocument> ListDocuments(string collectionId)
    {
        ValidateId(collectionId, nameof(collectionId));
        lock (_sync)
        {
            ThrowIfDisposed();
            RequireCollection(collectionId);
            // Ordered ordinally by relative path or file name, the same key used for replacement
            // and duplicate checks.
            return _documents.Values.Where(d => d.Document.CollectionId == collectionId)
                    .OrderBy(d => DocumentName(d.Document), StringComparer.Ordinal)
                    .Select(d => PublicDocument(d.Document)).ToArray();
        }
    }

    /// <summary>Imports or replaces (if the same relative path exists) a file.</summary>
    public Task<KnowledgeDocument> ImportAsync(string collectionId, string fileName, Stream content,
        string? contentType = null, CancellationToken cancellationToken = default)
        => ImportAsync(collectionId, fileName, content, contentType, null, cancellationToken);

    /// <summary>Imports or replaces the document at an existing relative source path.</summary>
    public async Task<KnowledgeDocument> ImportAsync(string collectionId, string fileName, Stream content,
        string? contentType, string? relativePath, CancellationToken cancellationToken = default)
    {
        ValidateId(collectionId, nameof(collectionId));
        ValidateFileName(fileName);
        ValidateRelativePath(relativePath, fileName);
        ArgumentNullException.ThrowIfNull(content);
        if (contentType?.Length > 200) throw new ArgumentException("Content type exceeds 200 characters.", nameof(contentType));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the finally block can remove the staging file and any
        // unreferenced object after every outcome.
        string? staged = null;
        string? uploadedHash = null;
        try
        {
            ThrowIfDisposed();
            StoredDocument? previous;
            lock (_sync)
            {
                RequireCollection(collectionId);
                // The lookup key is relativePath ?? fileName, which matches DocumentName, so an
                // upload to the same relative path replaces that document.
                _documentsByName.TryGetValue((collectionId, relativePath ?? fileName), out previous);
                // The document limit only applies to new documents; a replacement keeps the count
                // unchanged.
                if (previous is null && _documents.Count >= _options.MaxDocuments)
                    throw new KnowledgeLimitException("Document limit reached.");
            }
            staged = Path.Combine(_root, "staging", Guid.NewGuid().ToString("N") + ".upload");
            (long length, string hash) = await CopyBoundedAsync(content, staged, cancellationToken).ConfigureAwait(false);
            uploadedHash = hash;
            // An upload whose hash equals the current version returns that version unchanged,
            // without a version bump or re-extraction.
            if (previous?.Document.ContentHash == hash)
                return PublicDocument(previous.Document); // Re-uploading an unchanged current version must not duplicate chunks.
            lock (_sync)
            {
                // A replacement's previous size is subtracted before the new one is added.
                // Example: 900 stored bytes, previous 100, new 250, quota 1000 gives 900 - 100 +
                // 250 = 1050, which throws.
                if (_storedBytes - (previous?.Document.SizeBytes ?? 0) + length > _options.MaxStoredBytes)
                    throw new KnowledgeLimitException("Knowledge storage quota exceeded.");
            }
            // The extractor reads the staged copy, so a failed extraction never leaves anything in
            // objects.
            KnowledgeExtraction extraction = await _extractor.ExtractAsync(
                new KnowledgeExtractionContext(staged, fileName, contentType), cancellationToken).ConfigureAwait(false);
            StoredDocument stored = await PrepareAsync(collectionId, fileName, contentType,
                relativePath, hash, length, previous, extraction, cancellationToken).ConfigureAwait(false);
            string objectPath = ObjectPath(hash);
            // Originals are content-addressed: identical bytes from any document share one object
            // file. An existing object is only checked for link status and size.
            if (!File.Exists(objectPath)) File.Move(staged, objectPath);
            else
            {
                RejectLink(objectPath);
                if (new FileInfo(objectPath).Length != length)
                    throw new InvalidDataException("An existing content-addressed object has an invalid size.");
            }
            // The new version becomes visible only after its manifest is durably written in
            // CommitAsync.
            await CommitAsync(stored, previous, cancellationToken).ConfigureAwait(false);
            return PublicDocument(stored.Document);
        }
        finally
        {
            if (staged is not null) TryDelete(staged);
            // Runs after every outcome. If the commit succeeded the hash is referenced and the
            // object stays. If anything failed before that, an object moved in by this call has no
            // references and is deleted. The map read needs _sync.
            if (uploadedHash is not null) lock (_sync) DeleteUnusedObject(uploadedHash);
            _mutations.Release();
        }
    }

    /// <summary>Re-extracts the stored original and increments its source version.</summary>
    public async Task<KnowledgeDocument> ReindexAsync(string collectionId, string documentId, CancellationToken cancellationToken = default)
    {
        ValidateId(collectionId, nameof(collectionId));
        ValidateId(documentId, nameof(documentId));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            StoredDocument previous;
            // The stored document is read under the lock, but extraction and embedding run outside
            // it, with only the semaphore held.
            lock (_sync) previous = RequireDocument(collectionId, documentId);
            KnowledgeDocument doc = previous.Document;
            // Re-extracts from the stored original. The hash is unchanged, so CommitAsync keeps
            // the object, while the version still increments and earlier references become stale.
            KnowledgeExtraction extraction = await _extractor.ExtractAsync(
                new KnowledgeExtractionContext(ObjectPath(doc.ContentHash), doc.FileName, doc.ContentType), cancellationToken).ConfigureAwait(false);
            StoredDocument stored = await PrepareAsync(collectionId, doc.FileName, doc.ContentType,
                doc.RelativePath, doc.ContentHash, doc.SizeBytes, previous, extraction, cancellationToken).ConfigureAwait(false);
            await CommitAsync(stored, previous, cancellationToken).ConfigureAwait(false);
            return PublicDocument(stored.Document);
        }
        finally { _mutations.Release(); }
    }

    /// <summary>Deletes one document and its references.</summary>
    public async Task<bool> DeleteDocumentAsync(string collectionId, string documentId, CancellationToken cancellationToken = default)
    {
        ValidateId(collectionId, nameof(collectionId));
        ValidateId(documentId, nameof(documentId));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // Cancellation is checked before the lock. Once the manifest is deleted, the in-memory
            // removal must finish without interruption.
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                RequireCollection(collectionId);
                if (!_documents.TryGetValue(documentId, out StoredDocument? document) || document.Document.CollectionId != collectionId)
                    return false;
                // The manifest is removed first. If File.Delete throws, the in-memory index is
                // left unchanged.
                File.Delete(DocumentPath(documentId));
                RemoveIndex(document);
                _documents.Remove(documentId);
                // The original is deleted only when no other document version shares its content
                // hash.
                DeleteUnusedObject(document.Document.ContentHash);
                return true;
            }
        }
        finally { _mutations.Release(); }
    }

    /// <summary>Deletes a collection and all owned documents/chunks.</summary>
    public async Task<bool> DeleteCollectionAsync(string collectionId, CancellationToken cancellationToken = default)
    {
        ValidateId(collectionId, nameof(collectionId));
        await _mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            cancellationToken.ThrowIfCancellationRequested();
            lock (_sync)
            {
                if (!_collections.ContainsKey(collectionId)) return false;
                // The collection manifest goes first. After a crash, Load deletes document
                // manifests whose collection is gone, and CollectUnreferencedObjects then removes
                // their originals.
                File.Delete(CollectionPath(collectionId));
                _collections.Remove(collectionId);
                // Materialized with ToArray because the loop removes entries from _documents while
                // iterating.
                foreach (StoredDocument document in _documents.Values.Where(d => d.Document.CollectionId == collectionId).ToArray())
                {
                    RemoveIndex(document);
                    _documents.Remove(document.Document.Id);
                    // Failures are ignored here because Load deletes leftover manifests of a
                    // missing collection.
                    TryDelete(DocumentPath(document.Document.Id));
                    DeleteUnusedObject(document.Document.ContentHash);
                }
                return true;
            }
        }
        finally { _mutations.Release(); }
    }

    /// <summary>Searches a non-empty selected collection set.</summary>
    public async Task<IReadOnlyList<KnowledgeSearchResult>> SearchAsync(
        string query, KnowledgeSearchOptions options, CancellationToken cancellationToken = default)
    {
        // The counter is raised under the lock after the disposed check, so Dispose either sees
        // this search or throws before it starts.
        lock (_sync) { ThrowIfDisposed(); _activeSearches++; }
        try { return await SearchCoreAsync(query, options, cancellationToken).ConfigureAwait(false); }
        finally { lock (_sync) { _activeSearches--; Monitor.PulseAll(_sync); } }
    }

    private async Task<IReadOnlyList<KnowledgeSearchResult>> SearchCoreAsync(string query, KnowledgeSearchOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        cancellationToken.ThrowIfCancellationRequested();
        // An empty or whitespace query returns no results before limits or collection IDs are
        // validated.
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<KnowledgeSearchResult>();
        if (query.Length > _options.MaxQueryCharacters) throw new KnowledgeLimitException("Search query is too long.");
        ValidateSearchBounds(options.Limit, options.MaxCharacters);
        // An empty collection list gives an empty scope, whose total of zero chunks returns no
        // results below.
        var scope = Scope(options.CollectionIds);
        cancellationToken.ThrowIfCancellationRequested();
        var denseScores = new Dictionary<string, double>(StringComparer.Ordinal);
        var anchoredCandidates = new HashSet<string>(StringComparer.Ordinal);
        var preferredMediaCandidates = new HashSet<string>(StringComparer.Ordinal);
        IndexedChunk[] denseCandidates;
        HashSet<string> coverageDocuments;
        Dictionary<string, double> lexical;
        Dictionary<string, IndexedChunk> candidates;
        string? requestedMedia;
        lock (_sync)
        {
            ThrowIfDisposed();
            foreach (string id in scope) RequireCollection(id);
            // Total chunk count across the scope, used as N in the inverse document frequency.
            int total = scope.Sum(id => _collectionChunks.TryGetValue(id, out HashSet<string>? keys) ? keys.Count : 0);
            if (total == 0) return Array.Empty<KnowledgeSearchResult>();
            // Average token length per chunk. Math.Max keeps it at least 1, so the division in the
            // length normalization is never by zero.
            double averageLength = Math.Max(1, (double)scope.Sum(id => _collectionTokenCounts.GetValueOrDefault(id)) / total);
            lexical = new Dictionary<string, double>(StringComparer.Ordinal);
            candidates = new Dictionary<string, IndexedChunk>(StringComparer.Ordinal);
            // QueryTerms dedupes the tokens, and when CJK bigrams exist it keeps them and drops
            // the single ideographs.
            string[] queryTerms = QueryTerms(query);
            requestedMedia = RequestedMedia(query, queryTerms);
            string[] distinctiveTerms = queryTerms.Where(term => !QueryFunctionWords.Contains(term)).ToArray();
            // When every term is a function word, the full term list is used instead of an empty
            // one. The anchors built next are only non-CJK terms. For a media request they also
            // exclude media and request words. Example: "find photos of eiffel tower" asks for
            // images, its terms are find, photos, eiffel, tower, and its anchors are eiffel and
            // tower.
            string[] terms = distinctiveTerms.Length == 0 ? queryTerms : distinctiveTerms;
            // Mixed CJK/Latin queries often carry a short distinctive Latin name in a long sentence. Prefer chunks
            // that contain that name, while still allowing prose that lacks it.
            HashSet<string> anchors = queryTerms.Any(IsCjkTerm) || requestedMedia is not null
                    ? terms.Where(term => !IsCjkTerm(term) &&
                        (requestedMedia is null || (!ImageQueryTerms.Contains(term) && !AudioQueryTerms.Contains(term) && !VideoQueryTerms.Contains(term) && !QueryRequestWords.Contains(term)))).ToHashSet(StringComparer.Ordinal) : [];
            // Records which distinct terms hit each document, so documents that match only part of
            // the query can be identified afterwards.
            var documentMatchedTerms = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string term in terms)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!_postings.TryGetValue(term, out Dictionary<string, int>? postings)) continue;
                // Postings are filtered to the selected collections, so document frequency and IDF
                // only count chunks in scope.
                var scopedPostings = postings.Where(p => scope.Contains(_chunks[p.Key].Document.CollectionId)).ToArray();
                // BM25-style IDF with 1 added inside the log, so it never goes negative. Example:
                // 100 chunks with the term in 9 gives ln(1 + 91.5 / 9.5) ≈ 2.36.
                double idf = Math.Log(1 + (total - scopedPostings.Length + 0.5) / (scopedPostings.Length + 0.5));
                bool matchesAnchor = anchors.Contains(term);
                foreach (KeyValuePair<string, int> posting in scopedPostings)
                {
                    IndexedChunk chunk = _chunks[posting.Key];
                    // BM25 term weight with k1 = 1.2 (2.2 = k1 + 1) and b = 0.75. Example: idf
                    // 2.36, tf 2, chunk of average length gives 2.36 × 2 × 2.2 / (2 + 1.2) ≈ 3.25.
                    // Weights of different terms add up per chunk.
                    double weight = idf * posting.Value * 2.2 /
                        (posting.Value + 1.2 * (0.25 + 0.75 * chunk.Length / averageLength));
                    lexical[posting.Key] = lexical.GetValueOrDefault(posting.Key) + weight;
                    candidates[posting.Key] = chunk;
                    if (matchesAnchor)
                        anchoredCandidates.Add(posting.Key);
                    if (!documentMatchedTerms.TryGetValue(chunk.Document.Id, out HashSet<string>? matched))
                        documentMatchedTerms[chunk.Document.Id] = matched = new HashSet<string>(StringComparer.Ordinal);
                    matched.Add(term);
                }
            }

            // Preferred chunks belong to a document of the requested media kind and, when anchors
            // exist, must also contain an anchor term.
            if (requestedMedia is not null)
                foreach (KeyValuePair<string, IndexedChunk> candidate in candidates)
                    if (MatchesMedia(candidate.Value.Document, requestedMedia)
                        && (anchors.Count == 0 || anchoredCandidates.Contains(candidate.Key)))
                        preferredMediaCandidates.Add(candidate.Key);
            // Documents that matched exactly one of several terms, or only anchor terms, get a
            // per-page repetition penalty during selection.
            coverageDocuments = documentMatchedTerms
                .Where(pair => (terms.Length > 1 && pair.Value.Count == 1) || (anchors.Count > 0 && pair.Value.All(anchors.Contains)))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);
            // Dense candidates are chunks in scope whose document used the current model and whose
            // vector has the current width. They are copied into an array under the lock so
            // scoring can run without it.
            denseCandidates = _embeddings is null ? [] : scope
                .SelectMany(id => _collectionChunks.TryGetValue(id, out HashSet<string>? ids) ? ids : Enumerable.Empty<string>())
                .Select(key => _chunks[key])
                .Where(c => c.Chunk.Vector is not null && c.Document.EmbeddingModelId == _embeddingModelId && c.Chunk.Vector.Length == _embeddingDimensions)
                .ToArray();
        }

        // Reciprocal rank fusion with k = 60. Each list adds 1 / (60 + rank), so rank 1
        // contributes about 0.0164.
        var ranked = new Dictionary<string, double>(StringComparer.Ordinal);
        int rank = 0;
        // Each list contributes at most this many candidates. Example: Limit 5 gives max(40, 64) =
        // 64, and Limit 20 gives 160.
        int candidateLimit = Math.Max(options.Limit * 8, 64);
        // Lexical order puts preferred media chunks first, then anchored chunks, then score, with
        // the key as a final tie-break so results are deterministic.
        var lexicalOrder = lexical.OrderByDescending(p => preferredMediaCandidates.Contains(p.Key))
            .ThenByDescending(p => anchoredCandidates.Contains(p.Key)).ThenByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal);
        IEnumerable<KeyValuePair<string, double>> lexicalCandidates = lexicalOrder;
        // For media requests, the best chunk of each document moves ahead of later chunks, and the
        // stable sort keeps the rest in order. Example: a1, a2, b1 becomes a1, b1, a2.
        if (requestedMedia is not null)
        {
            var documents = new HashSet<string>(StringComparer.Ordinal);
            var firstChunks = lexicalOrder.Where(item => documents.Add(candidates[item.Key].Document.Id)).Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            lexicalCandidates = lexicalOrder.OrderByDescending(item => firstChunks.Contains(item.Key));
        }
        // Only the top candidates get a fused score. Lexical hits below the cut are dropped from
        // ranking.
        foreach (KeyValuePair<string, double> item in lexicalCandidates.Take(candidateLimit))
            ranked[item.Key] = 1.0 / (60 + ++rank);
        if (_embeddings is not null && denseCandidates.Length > 0)
        {
            // Checks that the provider still reports the identity the stored vectors were built
            // with, before the query is embedded.
            VerifyEmbeddingIdentity();
            float[][] queryVectors = await _embeddings.EmbedAsync([query], true, cancellationToken).ConfigureAwait(false);
            ValidateVectors(queryVectors, 1, _embeddingDimensions);
            // Stored vectors are normalized in PrepareAsync and Load, so the dot product with this
            // normalized query is a cosine similarity.
            float[] normalizedQuery = Normalize(queryVectors[0]);
            // Score candidates outside the store lock: a duplicate PDF-sized reindex can hold millions of chunks,
            // while commits also briefly need the same lock.
            var dense = new List<(IndexedChunk Chunk, double Score)>(denseCandidates.Length);
            foreach (IndexedChunk candidate in denseCandidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double score = Dot(normalizedQuery, candidate.Chunk.Vector!);
                // Only chunks with a positive cosine score enter the dense ranking.
                if (score > 0) dense.Add((candidate, score));
            }
            // The rank counter restarts for the dense list, and its contribution adds to any
            // lexical one. Example: lexical rank 1 and dense rank 3 give 1/61 + 1/63 ≈ 0.0323.
            rank = 0;
            foreach (var item in dense.OrderByDescending(d => d.Score).ThenBy(d => d.Chunk.Key, StringComparer.Ordinal).Take(candidateLimit))
            {
                ranked[item.Chunk.Key] = ranked.GetValueOrDefault(item.Chunk.Key) + 1.0 / (60 + ++rank);
                denseScores[item.Chunk.Key] = item.Score;
                // Dense-only hits are added to candidates here, because selection resolves every
                // ranked key through this map.
                candidates[item.Chunk.Key] = item.Chunk;
            }
        }

        var results = new List<KnowledgeSearchResult>();
        var selectedChunks = new List<IndexedChunk>();
        var duplicateFingerprints = new Dictionary<string, DuplicateFingerprint>(StringComparer.Ordinal);
        // Budget of result characters shared across all results. The last result may be cut short
        // to fit it.
        int remaining = options.MaxCharacters;
        // The lock is taken again because a commit may have changed the index while dense scoring
        // ran.
        lock (_sync)
        {
            // Ties in fused score fall back to lexical score, then dense score, then file name and
            // key.
            var ordered = ranked.OrderByDescending(p => p.Value).ThenByDescending(p => lexical.GetValueOrDefault(p.Key))
                .ThenByDescending(p => denseScores.GetValueOrDefault(p.Key))
                .ThenBy(p => candidates[p.Key].Document.FileName, StringComparer.Ordinal).ThenBy(p => p.Key, StringComparer.Ordinal).ToList();
            // Chunks already selected per document page, which drives the penalty for coverage
            // documents.
            var sourcePageCounts = new Dictionary<(string DocumentId, int Page), int>();
            // Chunks already selected per document, which drives the penalty when media is
            // requested.
            var documentMediaCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            while (ordered.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (remaining <= 0 || results.Count >= options.Limit) break;
                int selectedIndex = 0;
                double selectedValue = double.NegativeInfinity;
                bool selectedPreferredMedia = false;
                // Each round rescans the remaining candidates for the highest adjusted score. A
                // preferred media candidate always beats a non-preferred one, whatever their
                // scores.
                for (int index = 0; index < ordered.Count; index++)
                {
                    KeyValuePair<string, double> candidate = ordered[index];
                    IndexedChunk candidateChunk = candidates[candidate.Key];
                    // Penalty is the number of chunks already taken from the same page of a
                    // coverage document. Chunks without a page get none.
                    int duplicatePenalty = coverageDocuments.Contains(candidateChunk.Document.Id) && candidateChunk.Chunk.Location?.Page is int candidatePage
                        ? sourcePageCounts.GetValueOrDefault((candidateChunk.Document.Id, candidatePage))
                        : 0;
                    // For media requests, the penalty is at least the number of chunks already
                    // taken from the same document, which spreads results across files.
                    if (requestedMedia is not null)
                        duplicatePenalty = Math.Max(duplicatePenalty, documentMediaCounts.GetValueOrDefault(candidateChunk.Document.Id));
                    // Example: fused score 0.0323 with penalty 2 becomes 0.0323 / 1.5 ≈ 0.0215.
                    double adjusted = candidate.Value / (1 + 0.25 * duplicatePenalty);
                    bool preferred = preferredMediaCandidates.Contains(candidate.Key);
                    // A strict comparison keeps the earliest index on equal adjusted scores, so
                    // the tie-break order of `ordered` still applies.
                    if ((preferred && !selectedPreferredMedia) || (preferred == selectedPreferredMedia && adjusted > selectedValue))
                    {
                        selectedIndex = index;
                        selectedValue = adjusted;
                        selectedPreferredMedia = preferred;
                    }
                }
                KeyValuePair<string, double> item = ordered[selectedIndex];
                ordered.RemoveAt(selectedIndex);
                // The chosen item is removed before the checks, so a skipped chunk does not stall
                // the loop. Skips cover chunks removed or replaced since scoring (a different
                // instance), chunks of deleted collections, and duplicates of evidence already
                // selected.
                if (!_chunks.TryGetValue(item.Key, out IndexedChunk? current) || !ReferenceEquals(current, candidates[item.Key]) ||
                    !_collections.ContainsKey(current.Document.CollectionId) ||
                    selectedChunks.Any(previous => IsDuplicateEvidence(previous, current, duplicateFingerprints)))
                    continue;
                // The reported score is the penalized value, and the text is cut to the remaining
                // budget.
                KnowledgeSearchResult result = Result(current, selectedValue, remaining);
                results.Add(result);
                selectedChunks.Add(current);
                remaining -= result.Text.Length;
                documentMediaCounts[current.Document.Id] = documentMediaCounts.GetValueOrDefault(current.Document.Id) + 1;
                if (current.Chunk.Location?.Page is int page)
                {
                    var pageKey = (current.Document.Id, page);
                    sourcePageCounts[pageKey] = sourcePageCounts.GetValueOrDefault(pageKey) + 1;
                }
            }
        }
        return results;
    }

    /// <summary>Reads a provenance-checked chunk and a bounded number of adjacent chunks.</summary>
    public IReadOnlyList<KnowledgeSearchResult> Read(
        string reference, int maxCharacters = 12000,
        int adjacentChunks = 0, IReadOnlyList<string>? collectionIds = null)
    {
        // The character budget for one read is capped by MaxContextCharacters.
        if (maxCharacters <= 0 || maxCharacters > _options.MaxContextCharacters) throw new ArgumentOutOfRangeException(nameof(maxCharacters));
        if (adjacentChunks is < 0 or > 5) throw new ArgumentOutOfRangeException(nameof(adjacentChunks));
        var parsed = ParseReference(reference);
        // Null means any collection. A given list limits the reference to those collections after
        // validating every ID.
        var scope = collectionIds is null ? null : Scope(collectionIds);
        if (scope is not null && !scope.Contains(parsed.CollectionId))
            throw new KeyNotFoundException("Source is outside the selected collections.");
        lock (_sync)
        {
            ThrowIfDisposed();
            StoredDocument stored = RequireDocument(parsed.CollectionId, parsed.DocumentId);
            // References embed the version, so any reimport or reindex makes earlier references
            // fail here.
            if (stored.Document.Version != parsed.Version) throw new KnowledgeStaleReferenceException("This source version is stale. Search again for the current document.");
            if (parsed.Chunk >= stored.Chunks.Length) throw new KeyNotFoundException("Knowledge chunk does not exist.");
            var result = new List<KnowledgeSearchResult>();
            int remaining = maxCharacters;
            // The requested chunk comes first, then neighbors alternate before and after by
            // distance. Example: chunk 4 with 2 adjacent reads 4, 3, 5, 2, 6, skipping indexes
            // outside the document. The budget is spent in that order.
            var indexes = new List<int> { parsed.Chunk };
            for (int distance = 1; distance <= adjacentChunks; distance++)
            {
                if (parsed.Chunk - distance >= 0) indexes.Add(parsed.Chunk - distance);
                if (parsed.Chunk + distance < stored.Chunks.Length) indexes.Add(parsed.Chunk + distance);
            }
            foreach (int index in indexes)
            {
                if (remaining <= 0) break;
                // Chunk keys are rebuilt from the current document, which the version check has
                // just matched to the reference.
                KnowledgeSearchResult item = Result(_chunks[Reference(stored.Document, index)], 0, remaining);
                result.Add(item);
                remaining -= item.Text.Length;
            }
            return result;
        }
    }

    /// <summary>Reads an exact bounded, denoised document window for context. Callers use a smaller budget for ordinary search display.</summary>
    public IReadOnlyList<KnowledgeSearchResult>? ReadDocumentContext(
        string reference, int maxCharacters = 32000,
        IReadOnlyList<string>? collectionIds = null)
    {
        // The budget is capped by MaxDocumentContextCharacters, which is separate from the search
        // and read limit.
        if (maxCharacters <= 0 || maxCharacters > _options.MaxDocumentContextCharacters) throw new ArgumentOutOfRangeException(nameof(maxCharacters));
        var parsed = ParseReference(reference);
        var scope = collectionIds is null ? null : Scope(collectionIds);
        if (scope is not null && !scope.Contains(parsed.CollectionId))
            throw new KeyNotFoundException("Source is outside the selected collections.");
        lock (_sync)
        {
            ThrowIfDisposed();
            StoredDocument stored = RequireDocument(parsed.CollectionId, parsed.DocumentId);
            if (stored.Document.Version != parsed.Version) throw new KnowledgeStaleReferenceException("This source version is stale. Search again for the current document.");
            if (parsed.Chunk >= stored.Chunks.Length) throw new KeyNotFoundException("Knowledge chunk does not exist.");
            // All chunks of the document in stored order, so the window follows the source
            // sequence.
            IndexedChunk[] chunks = Enumerable.Range(0, stored.Chunks.Length).Select(index => _chunks[Reference(stored.Document, index)]).ToArray();
            var ocrOnly = new HashSet<int>();
            // Only locations that have both native text and OCR chunks are compared. OCR at a
            // location with no native text is always kept.
            foreach (var group in chunks.Where(chunk => chunk.Chunk.Location is not null).GroupBy(chunk => chunk.Chunk.Location!))
            {
                IndexedChunk[] native = group.Where(chunk => chunk.Chunk.Modality == "text").ToArray();
                IndexedChunk[] ocr = group.Where(chunk => chunk.Chunk.Modality == "ocr").ToArray();
                if (native.Length == 0 || ocr.Length == 0) continue;
                string nativeText = NormalizeEvidenceWhitespace(StitchForComparison(native));
                string ocrText = NormalizeEvidenceWhitespace(StitchForComparison(ocr));
                // When the stitched OCR equals the stitched native text after whitespace
                // normalization, every OCR chunk at that location is dropped.
                if (nativeText == ocrText)
                {
                    foreach (IndexedChunk chunk in ocr) ocrOnly.Add(chunk.Index);
                    continue;
                }
                // Otherwise each OCR chunk is dropped on its own when its text, widened to whole
                // words, appears as a whole-word run in the native text.
                foreach (IndexedChunk chunk in ocr)
                {
                    string normalized = NormalizeEvidenceWhitespace(chunk.Chunk.Text);
                    if (ContainsExactEvidenceExcerpt(nativeText, ocrText, normalized)) ocrOnly.Add(chunk.Index);
                }
            }
            var result = new List<KnowledgeSearchResult>();
            // Also skips chunks whose location and normalized text repeat an earlier chunk, such
            // as duplicates produced by overlap.
            var seenNormalizedEvidence = new HashSet<(KnowledgeLocation? Location, string Text)>();
            int remaining = maxCharacters;
            foreach (IndexedChunk chunk in chunks)
            {
                if (ocrOnly.Contains(chunk.Index)
                    || !seenNormalizedEvidence.Add((chunk.Chunk.Location, NormalizeEvidenceWhitespace(chunk.Chunk.Text)))) continue;
                // The result is either the whole filtered document or null. A partial window is
                // never returned.
                if (chunk.Chunk.Text.Length > remaining) return null; // Exact extraction must not silently truncate authoritative text.
                result.Add(Result(chunk, 0, chunk.Chunk.Text.Length));
                remaining -= chunk.Chunk.Text.Length;
            }
            return result;
        }
    }

    // Stitch a source location back together before comparing OCR against native text. The
    // per-page duplicate heuristic below is necessary to catch OCR text beside a full native
    // page, but an OCR-only paragraph is often less than half of its complete native page.
    private string StitchForComparison(IReadOnlyList<IndexedChunk> chunks)
    {
        // Callers pass non-empty groups. The first chunk is taken whole and later chunks are
        // appended.
        var result = new StringBuilder(chunks[0].Chunk.Text);
        for (int index = 1; index < chunks.Count; index++)
        {
            string previousText = chunks[index - 1].Chunk.Text;
            string text = chunks[index].Chunk.Text;
            // Chunks of one segment normally share exactly ChunkOverlapCharacters at their seam,
            // so matching text is appended only once. The overlap comes from the current options.
            // If the seam does not match, the chunks are joined with a newline.
            int overlap = _options.ChunkOverlapCharacters;
            if (overlap > previousText.Length || overlap > text.Length) overlap = 0;
            if (overlap > 0 && !previousText.AsSpan(previousText.Length - overlap).SequenceEqual(text.AsSpan(0, overlap)))
            {
                // When PrepareAsync moved a chunk start past a low surrogate, the seam is one
                // character shorter. This branch retries with overlap - 1 before falling back to a
                // newline. Example: overlap 4, previous ends "abcd", next "abcdef" appends "ef".
                if (overlap > 1 && char.IsLowSurrogate(previousText[^overlap])
                    && previousText.AsSpan(previousText.Length - overlap + 1).SequenceEqual(text.AsSpan(0, overlap - 1))) overlap--;
                else overlap = 0;
            }
            if (overlap == 0) result.Append('\n');
            result.Append(text.AsSpan(overlap));
        }
        return result.ToString();
    }

    /// <summary>
    /// A null separator array splits on any whitespace. Example: "a \n  b" becomes "a b".
    /// </summary>
    private static string NormalizeEvidenceWhitespace(string text)
        => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Each occurrence of the excerpt in the OCR text is widened out to the surrounding spaces. The
    /// widened text must then appear in the native text with a space or string edge on both sides.
    /// Example: excerpt "ort text" inside "short text here" widens to "short text". An empty
    /// excerpt never matches.
    /// </summary>
    private static bool ContainsExactEvidenceExcerpt(string nativeText, string ocrText, string excerpt)
    {
        if (excerpt.Length == 0) return false;
        for (int index = ocrText.IndexOf(excerpt, StringComparison.Ordinal); index >= 0; index = ocrText.IndexOf(excerpt, index + 1, StringComparison.Ordinal))
        {
            int start = index;
            while (start > 0 && ocrText[start - 1] != ' ') start--;
            int end = index + excerpt.Length;
            while (end < ocrText.Length && ocrText[end] != ' ') end++;
            string expanded = ocrText[start..end];
            for (int native = nativeText.IndexOf(expanded, StringComparison.Ordinal); native >= 0; native = nativeText.IndexOf(expanded, native + 1, StringComparison.Ordinal))
                if ((native == 0 || nativeText[native - 1] == ' ') && (native + expanded.Length == nativeText.Length || nativeText[native + expanded.Length] == ' '))
                    return true;
        }
        return false;
    }

    /// <summary>Opens the durable original bytes for a checked document/version.</summary>
    public Stream OpenOriginal(string collectionId, string documentId, int version)
    {
        ValidateId(collectionId, nameof(collectionId));
        ValidateId(documentId, nameof(documentId));
        lock (_sync)
        {
            ThrowIfDisposed();
            StoredDocument stored = RequireDocument(collectionId, documentId);
            // Versions are checked so a caller never streams the bytes of a newer upload under an
            // older reference.
            if (stored.Document.Version != version) throw new KnowledgeStaleReferenceException("This source version is stale.");
            string path = ObjectPath(stored.Document.ContentHash);
            RejectLink(path);
            // FileShare.Delete allows the object to be deleted while the returned stream is open.
            // The caller owns and disposes the stream.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }
    }

    /// <summary>Returns one stored segment for source inspection without loading the original file.</summary>
    public KnowledgeDocumentPreview PreviewDocument(string collectionId, string documentId, int version,
        int maxCharacters = 32000, int chunkIndex = 0)
    {
        ValidateId(collectionId, nameof(collectionId));
        ValidateId(documentId, nameof(documentId));
        // This cap is a fixed 32000 characters and does not come from the options.
        if (maxCharacters is < 1 or > 32000)
            throw new ArgumentOutOfRangeException(nameof(maxCharacters));
        if (chunkIndex < 0) throw new ArgumentOutOfRangeException(nameof(chunkIndex));
        lock (_sync)
        {
            ThrowIfDisposed();
            StoredDocument stored = RequireDocument(collectionId, documentId);
            if (stored.Document.Version != version) throw new KnowledgeStaleReferenceException("This source version is stale.");
            if (chunkIndex >= stored.Chunks.Length) throw new KeyNotFoundException("Knowledge chunk does not exist.");
            var preview = new StringBuilder();
            bool truncated = false;
            int? nextChunkIndex = null;
            // Overview pages must at least advance past an excessively large chunk; retrieval still
            // exposes the complete source window for exact reading when needed.
            int included = 0;
            // Previous included chunk, used to drop the overlap at a seam when the location and
            // modality match.
            StoredChunk? stitchedPrevious = null;
            for (int index = chunkIndex; index < stored.Chunks.Length; index++)
            {
                StoredChunk candidate = stored.Chunks[index];
                // Skipped chunks do not count toward `included`.
                if (candidate.Modality == "metadata") continue; // Extraction failures are not source content to inspect.
                int overlap = stitchedPrevious is not null && stitchedPrevious.Location == candidate.Location
                        && stitchedPrevious.Modality == candidate.Modality
                    ? Math.Min(_options.ChunkOverlapCharacters, Math.Min(stitchedPrevious.Text.Length, candidate.Text.Length))
                    : 0;
                if (overlap > 0 && !stitchedPrevious!.Text.AsSpan(stitchedPrevious.Text.Length - overlap)
                        .SequenceEqual(candidate.Text.AsSpan(0, overlap))) overlap = 0;
                // A newline separates chunks that do not continue each other.
                int segmentSeparator = overlap == 0 && preview.Length > 0 ? 1 : 0;
                // Stops before a chunk that does not fit, but only after at least one chunk is on
                // the page. That way every page advances even when the first chunk exceeds the
                // budget.
                if (included > 0 && candidate.Text.Length - overlap + segmentSeparator > maxCharacters - preview.Length)
                {
                    truncated = true;
                    nextChunkIndex = index;
                    break;
                }
                if (overlap == 0 && preview.Length > 0)
                {
                    if (preview.Length >= maxCharacters) { truncated = true; nextChunkIndex = index; break; }
                    preview.Append('\n');
                }
                int remaining = Math.Min(maxCharacters - preview.Length, candidate.Text.Length - overlap);
                // Never ends the preview between the two halves of a surrogate pair.
                if (remaining > 0 && remaining < candidate.Text.Length - overlap && char.IsHighSurrogate(candidate.Text[overlap + remaining - 1]))
                    remaining--;
                preview.Append(candidate.Text.AsSpan(overlap, remaining));
                included++;
                // A chunk cut mid-way sets nextChunkIndex to that same chunk, so the next page
                // starts from its beginning.
                if (remaining < candidate.Text.Length - overlap)
                {
                    truncated = true;
                    nextChunkIndex = index;
                    break;
                }
                stitchedPrevious = candidate;
            }
            // The previous page index assumes the previous page held as many chunks as this one.
            // Example: chunkIndex 10 with 4 included gives 6, clamped at 0. It is null on the
            // first chunk.
            return new KnowledgeDocumentPreview(PublicDocument(stored.Document), preview.ToString(), truncated, chunkIndex,
                stored.Chunks[chunkIndex].Location, chunkIndex > 0 ? Math.Max(0, chunkIndex - Math.Max(1, included)) : null,
                nextChunkIndex);
        }
    }

    private async Task<StoredDocument> PrepareAsync(string collectionId, string fileName, string? contentType,
        string? relativePath, string hash, long size, StoredDocument? previous, KnowledgeExtraction extraction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(extraction);
        // Extractor output is checked against segment, warning and identity limits before any
        // chunking work.
        if (extraction.Segments is null || extraction.Segments.Count > _options.MaxSegments)
            throw new KnowledgeLimitException("Extraction segment limit exceeded.");
        if (extraction.Warnings is null || extraction.Warnings.Count > 100 ||
            extraction.Warnings.Any(w => w is null || w.Length > 4000))
            throw new KnowledgeLimitException("Extraction warnings exceed the metadata limit.");
        if (!Enum.IsDefined(extraction.Status)) throw new InvalidDataException("Unknown extraction status.");
        if (extraction.ExtractorId?.Length > 1000) throw new KnowledgeLimitException("Extractor identity exceeds the metadata limit.");
        var chunks = new List<StoredChunk>();
        int extractedCharacters = 0;
        foreach (KnowledgeSegment segment in extraction.Segments)
        {
            ct.ThrowIfCancellationRequested();
            if (segment?.Text is null) throw new InvalidDataException("Extracted segments must contain text.");
            ValidateSourceMetadata(segment.Location, segment.Modality);
            // The untrimmed length of every segment counts toward MaxExtractedCharacters. checked
            // turns an int overflow into an exception instead of a wrap.
            extractedCharacters = checked(extractedCharacters + segment.Text.Length);
            if (extractedCharacters > _options.MaxExtractedCharacters) throw new KnowledgeLimitException("Extracted text exceeds the configured character limit.");
            // Leading and trailing whitespace is trimmed, so a whitespace-only segment produces no
            // chunks.
            string text = segment.Text.Trim();
            int offset = 0;
            while (offset < text.Length)
            {
                int length = Math.Min(_options.ChunkCharacters, text.Length - offset);
                int end = offset + length;
                // A window never ends on a high surrogate, so a pair is never split.
                if (end < text.Length && end > offset && char.IsHighSurrogate(text[end - 1])) end--;
                if (end < text.Length)
                {
                    // Looks back through the last quarter of the window for whitespace and ends
                    // the chunk just after it. Example: ChunkCharacters 1000 searches indexes 999
                    // down to 750, and a space at 980 gives end 981.
                    int boundary = text.LastIndexOfAny(['\n', ' ', '\t'], end - 1, Math.Max(1, (end - offset) / 4));
                    if (boundary > offset) end = boundary + 1;
                }
                chunks.Add(new StoredChunk { Text = text[offset..end], Location = segment.Location, Modality = segment.Modality });
                if (chunks.Count > _options.MaxChunksPerDocument) throw new KnowledgeLimitException("Document chunk limit exceeded.");
                if (end == text.Length) break;
                // The next chunk starts ChunkOverlapCharacters before the end, and always at least
                // one character further. Example: end 981 with overlap 100 gives offset 881.
                offset = Math.Max(offset + 1, end - _options.ChunkOverlapCharacters);
                // A start on a low surrogate moves forward one character, which
                // StitchForComparison accounts for.
                if (offset < text.Length && char.IsLowSurrogate(text[offset])) offset++;
            }
        }
        // Incremental ingestion checkpoints carry this status while a background task still
        // extracts later pages. Once extraction proves there are no source segments, normalize
        // the status so coverage labels and the per-route degraded-extraction gate stay truthful.
        KnowledgeDocumentStatus resultStatus = extraction.Status;
        // Every document ends up with at least one chunk, here the file name as metadata, which
        // Load requires.
        if (chunks.Count == 0) { resultStatus = KnowledgeDocumentStatus.MetadataOnly; chunks.Add(new StoredChunk { Text = fileName, Modality = "metadata" }); }
        lock (_sync)
        {
            // A replacement's old chunk count is subtracted because CommitAsync removes it from
            // the index.
            if (_chunks.Count - (previous?.Chunks.Length ?? 0) + chunks.Count > _options.MaxTotalChunks)
                throw new KnowledgeLimitException("Knowledge chunk capacity exceeded.");
        }
        // Embeddings are computed in batches of EmbeddingBatchSize. Metadata-only documents get no
        // vectors, so their EmbeddingModelId stays null.
        if (_embeddings is not null && resultStatus != KnowledgeDocumentStatus.MetadataOnly)
            for (int offset = 0; offset < chunks.Count; offset += _options.EmbeddingBatchSize)
            {
                ct.ThrowIfCancellationRequested();
                // Rechecked before every batch, so a provider that changes identity mid-import
                // fails the import rather than mixing vectors.
                VerifyEmbeddingIdentity();
                StoredChunk[] batch = chunks.Skip(offset).Take(_options.EmbeddingBatchSize).ToArray();
                float[][] vectors = await _embeddings!.EmbedAsync(batch.Select(c => c.Text).ToArray(), false, ct).ConfigureAwait(false);
                ValidateVectors(vectors, batch.Length, _embeddingDimensions);
                for (int index = 0; index < batch.Length; index++)
                {
                    // Vectors are stored normalized, so the dot product at search time is a cosine
                    // similarity.
                    batch[index].Vector = Normalize(vectors[index]);
                }
            }
        var now = DateTimeOffset.UtcNow;
        // A replacement keeps its Id and CreatedAt and raises Version by one, with overflow
        // checked. A new document starts at version 1.
        return new StoredDocument
        {
            Schema = SchemaVersion,
            Document = new KnowledgeDocument
            {
                Id = previous?.Document.Id ?? Guid.NewGuid().ToString("N"),
                CollectionId = collectionId,
                FileName = fileName,
                RelativePath = relativePath,
                ContentType = contentType,
                ContentHash = hash,
                SizeBytes = size,
                Version = checked((previous?.Document.Version ?? 0) + 1),
                ChunkCount = chunks.Count,
                Status = resultStatus,
                Warnings = extraction.Warnings.ToArray(),
                EmbeddingModelId = chunks.Any(c => c.Vector is not null) ? _embeddingModelId : null,
                ExtractorId = extraction.ExtractorId,
                CreatedAt = previous?.Document.CreatedAt ?? now,
                UpdatedAt = now
            },
            Chunks = chunks.ToArray()
        };
    }

    private async Task CommitAsync(StoredDocument stored, StoredDocument? previous, CancellationToken ct)
    {
        // The manifest is durably written before the index changes. A failed write leaves the
        // previous version searchable.
        await WriteJsonAtomicAsync(DocumentPath(stored.Document.Id), stored, ct).ConfigureAwait(false);
        lock (_sync)
        {
            // The previous version leaves the index first, because AddIndex uses Add on the name
            // map and would throw on the shared name.
            if (previous is not null) RemoveIndex(previous);
            _documents[stored.Document.Id] = stored;
            AddIndex(stored);
            // Reindexing keeps the hash, so the original survives. A replacement with new bytes
            // drops its old object once nothing references it.
            if (previous is not null && previous.Document.ContentHash != stored.Document.ContentHash)
                DeleteUnusedObject(previous.Document.ContentHash);
        }
    }

    private async Task<(long Length, string Hash)> CopyBoundedAsync(Stream source, string path, CancellationToken ct)
    {
        // CreateNew fails if the staging name already exists rather than overwriting it.
        await using var destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        long length = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            length = checked(length + read);
            // The limit is checked before each buffer is hashed or written, so at most
            // MaxFileBytes bytes reach the staging file.
            if (length > _options.MaxFileBytes) throw new KnowledgeLimitException("File exceeds the configured upload limit.");
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
        }
        await destination.FlushAsync(ct).ConfigureAwait(false);
        // Flush(true) also flushes to the physical disk, so the original is durable before it is
        // moved into objects.
        destination.Flush(true);
        // The 64 lowercase hex characters match the form Load requires and name the object file.
        return (length, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    private async Task WriteJsonAtomicAsync<T>(string destination, T value, CancellationToken ct)
    {
        // Manifests are fully written and flushed in staging, then moved over the destination, so
        // readers never see a half-written manifest.
        string temporary = Path.Combine(_root, "staging", Guid.NewGuid().ToString("N") + ".json");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16384, true))
            {
                await JsonSerializer.SerializeAsync(stream, value, Json, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                stream.Flush(true);
            }
            // The last cancellation point. Once the move runs, the write counts as done.
            ct.ThrowIfCancellationRequested();
            File.Move(temporary, destination, overwrite: true);
        }
        finally { TryDelete(temporary); }
    }

    private void Load()
    {
        // Collections load first because every document must belong to a loaded collection.
        foreach (string file in Directory.EnumerateFiles(Path.Combine(_root, "collections"), "*.json"))
        {
            var collection = ReadJson<KnowledgeCollection>(file, 16 * 1024);
            ValidateId(collection.Id, "stored collection ID");
            if (Path.GetFileNameWithoutExtension(file) != collection.Id || string.IsNullOrWhiteSpace(collection.Name))
                throw new InvalidDataException("Invalid collection manifest.");
            if (_collections.Count >= _options.MaxCollections) throw new KnowledgeLimitException("Stored collections exceed configured capacity.");
            _collections.Add(collection.Id, collection);
        }
        long total = 0;
        foreach (string file in Directory.EnumerateFiles(Path.Combine(_root, "documents"), "*.json"))
        {
            // Caps manifest size before parsing at 8 bytes per extracted character plus 30000 per
            // chunk, and at most 512 MiB. Example: 1,000,000 characters and 1000 chunks allow
            // 38,000,000 bytes.
            long maxManifestBytes = Math.Min(512L * 1024 * 1024, _options.MaxExtractedCharacters * 8L + _options.MaxChunksPerDocument * 30000L);
            var stored = ReadJson<StoredDocument>(file, maxManifestBytes);
            KnowledgeDocument document = stored.Document ?? throw new InvalidDataException("Document metadata missing.");
            ValidateId(document.Id, "stored document ID");
            ValidateId(document.CollectionId, "stored collection ID");
            if (!_collections.ContainsKey(document.CollectionId)) { File.Delete(file); continue; } // Collection deletion crash recovery.
            // Rejects manifests whose schema, ID, hash, size, chunk count, status or metadata
            // break the limits enforced at import.
            if (stored.Schema != SchemaVersion || Path.GetFileNameWithoutExtension(file) != document.Id || document.Version <= 0 ||
                document.ContentHash is null || document.ContentHash.Length != 64 || document.ContentHash.Any(c => !char.IsAsciiHexDigitLower(c)) ||
                document.SizeBytes < 0 || document.SizeBytes > _options.MaxFileBytes ||
                stored.Chunks is null || stored.Chunks.Length == 0 || stored.Chunks.Length != document.ChunkCount ||
                stored.Chunks.Length > _options.MaxChunksPerDocument || !Enum.IsDefined(document.Status) ||
                document.ContentType?.Length > 200 || document.ExtractorId?.Length > 1000 || document.EmbeddingModelId?.Length > 1000 ||
                document.Warnings is null || document.Warnings.Count > 100 || document.Warnings.Any(w => w is null || w.Length > 4000))
                throw new InvalidDataException("Invalid knowledge document manifest.");
            ValidateFileName(document.FileName);
            var original = new FileInfo(ObjectPath(document.ContentHash));
            RejectLink(original.FullName);
            // The original must exist with exactly the recorded size. A missing or resized object
            // fails the whole open.
            if (!original.Exists || original.Length != document.SizeBytes)
                throw new InvalidDataException("Knowledge original is missing or has an invalid size.");
            long characters = 0;
            int? embeddedDimensions = null;
            foreach (StoredChunk chunk in stored.Chunks)
            {
                // The floor of 512 leaves room for a metadata chunk holding a file name of up to
                // 512 characters.
                if (chunk is null || chunk.Text is null || chunk.Text.Length > Math.Max(_options.ChunkCharacters, 512))
                    throw new InvalidDataException("Invalid stored chunk.");
                ValidateSourceMetadata(chunk.Location, chunk.Modality);
                characters += chunk.Text.Length;
                // Allows up to twice the extraction limit, because overlapping chunks repeat part
                // of the text.
                if (characters > Math.Max(512, _options.MaxExtractedCharacters * 2L))
                    throw new InvalidDataException("Stored chunk text exceeds the extraction limit.");
                // Documents embedded with another model still load. Search leaves them out of
                // dense scoring and only matches them lexically.
                if (chunk.Vector is not null)
                {
                    if (string.IsNullOrWhiteSpace(document.EmbeddingModelId) || chunk.Vector.Length is <= 0 or > 65_536 || chunk.Vector.Any(v => !float.IsFinite(v)))
                        throw new InvalidDataException("Invalid stored embedding.");
                    // Search compares a query vector against one document-wide dimension. A mixed
                    // durable vector width would cause an arithmetic crash instead of rejecting the
                    // corrupt/incompatible store at startup.
                    if (embeddedDimensions is not null && embeddedDimensions != chunk.Vector.Length)
                        throw new InvalidDataException("Stored embedding dimensions differ within a document.");
                    embeddedDimensions = chunk.Vector.Length;
                    // Stored vectors are normalized again on load, which also rejects zero or
                    // non-finite vectors.
                    chunk.Vector = Normalize(chunk.Vector);
                }
                else if (document.EmbeddingModelId is not null) throw new InvalidDataException("Stored embedding is missing from an embedded document.");
            }
            total = checked(total + document.SizeBytes);
            // The same capacity limits as at import apply to the stored data, so a store that
            // exceeds them fails to open.
            if (_documents.Count >= _options.MaxDocuments || _chunks.Count + stored.Chunks.Length > _options.MaxTotalChunks ||
                total > _options.MaxStoredBytes) throw new KnowledgeLimitException("Stored knowledge exceeds configured capacity.");
            ValidateRelativePath(document.RelativePath, document.FileName);
            // The name check happens before AddIndex, whose Add would otherwise throw a less
            // specific error.
            if (_documentsByName.ContainsKey((document.CollectionId, DocumentName(document))))
                throw new InvalidDataException("Duplicate knowledge document name.");
            _documents.Add(document.Id, stored);
            AddIndex(stored);
        }
    }

    private static T ReadJson<T>(string path, long maxBytes)
    {
        RejectLink(path);
        // The size is checked before parsing, so an oversized manifest is never read into memory.
        if (new FileInfo(path).Length > maxBytes) throw new InvalidDataException("Knowledge manifest exceeds the configured limit.");
        using var stream = File.OpenRead(path);
        // A manifest containing JSON null deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException("Empty knowledge manifest.");
    }

    private void AddIndex(StoredDocument stored)
    {
        KnowledgeDocument document = stored.Document;
        // Add throws on a duplicate name, so callers must remove a replaced version first.
        _documentsByName.Add((document.CollectionId, DocumentName(document)), stored);
        _storedBytes += document.SizeBytes;
        // Each indexed document version adds one reference to its content hash.
        _objectReferences[document.ContentHash] = _objectReferences.GetValueOrDefault(document.ContentHash) + 1;
        if (!_collectionChunks.TryGetValue(document.CollectionId, out HashSet<string>? ids))
            _collectionChunks[document.CollectionId] = ids = new HashSet<string>(StringComparer.Ordinal);
        for (int index = 0; index < stored.Chunks.Length; index++)
        {
            StoredChunk chunk = stored.Chunks[index];
            // Term frequencies for this chunk, counted over the tokens from Tokenize.
            IEnumerable<IGrouping<string, string>> grouped = Tokenize(chunk.Text).GroupBy(token => token, StringComparer.Ordinal);
            var counts = grouped.ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            // The first chunk also gets the document name's tokens with count 1 when absent, so a
            // search for a file name can find it.
            if (index == 0) foreach (string token in Tokenize(DocumentName(document))) counts.TryAdd(token, 1);
            string key = Reference(stored.Document, index);
            // The length is the total token count with a minimum of 1, used for length
            // normalization and the collection totals.
            int length = Math.Max(1, counts.Values.Sum());
            // The distinct terms are kept on the chunk so RemoveIndex can find its postings
            // without tokenizing again.
            _chunks.Add(key, new IndexedChunk(key, stored.Document, chunk, index, length, counts.Keys.ToArray()));
            ids.Add(key);
            _collectionTokenCounts[document.CollectionId] = _collectionTokenCounts.GetValueOrDefault(document.CollectionId) + length;
            foreach (KeyValuePair<string, int> tf in counts)
            {
                if (!_postings.TryGetValue(tf.Key, out Dictionary<string, int>? postings))
                    _postings[tf.Key] = postings = new Dictionary<string, int>(StringComparer.Ordinal);
                postings.Add(key, tf.Value);
            }
        }
    }

    private void RemoveIndex(StoredDocument stored)
    {
        KnowledgeDocument document = stored.Document;
        _documentsByName.Remove((document.CollectionId, DocumentName(document)));
        _storedBytes -= document.SizeBytes;
        // The reference count is assumed to exist. The entry is removed at zero, which is what
        // DeleteUnusedObject tests.
        int references = _objectReferences[document.ContentHash] - 1;
        if (references == 0) _objectReferences.Remove(document.ContentHash); else _objectReferences[document.ContentHash] = references;
        for (int index = 0; index < stored.Chunks.Length; index++)
        {
            string key = Reference(stored.Document, index);
            // Keys missing from the chunk map are skipped, so their counters are not touched.
            if (!_chunks.Remove(key, out IndexedChunk? chunk)) continue;
            _collectionChunks[document.CollectionId].Remove(key);
            _collectionTokenCounts[document.CollectionId] -= chunk.Length;
            foreach (string term in chunk.Terms)
                if (_postings.TryGetValue(term, out var postings))
                {
                    postings.Remove(key);
                    // Empty posting lists are removed, so a term with no chunks is skipped during
                    // search.
                    if (postings.Count == 0) _postings.Remove(term);
                }
        }
    }

    private static IEnumerable<string> Tokenize(string text)
    {
        var current = new StringBuilder();
        string? previousCjk = null;
        // Letters and digits build a lowercased word. Any other rune ends the word. Each CJK rune
        // becomes its own token plus a bigram with the CJK rune before it. Example: "Hello,世界"
        // yields hello, 世, 界, 世界.
        foreach (Rune rune in text.EnumerateRunes())
        {
            bool cjk = IsCjk(rune);
            if (cjk || !Rune.IsLetterOrDigit(rune))
            {
                if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                if (cjk)
                {
                    string token = rune.ToString();
                    yield return token;
                    // CJK prose has no spaces; overlapping bigrams make phrase matching practical.
                    if (previousCjk is not null) yield return previousCjk + token;
                    previousCjk = token;
                }
                else previousCjk = null;
            }
            else
            {
                previousCjk = null;
                // Words stop growing after about 128 UTF-16 characters. Later letters are dropped
                // while the run is still consumed.
                if (current.Length < 128) current.Append(Rune.ToLowerInvariant(rune).ToString());
            }
        }
        if (current.Length > 0) yield return current.ToString();
    }

    private static bool IsCjk(Rune rune)
    {
        int value = rune.Value;
        // Covers Hiragana and Katakana (3040–30FF), CJK ideographs from 3400 to 9FFF, and
        // supplementary ideographs 20000–3134F. Hangul is outside these ranges.
        return value is >= 0x3040 and <= 0x30ff or >= 0x3400 and <= 0x9fff or >= 0x20000 and <= 0x3134f;
    }

    /// <summary>
    /// Only the first rune is tested. Tokens are never empty, so GetRuneAt always has a rune to
    /// read.
    /// </summary>
    private static bool IsCjkTerm(string term) => IsCjk(Rune.GetRuneAt(term, 0));

    private static string? RequestedMedia(string query, string[] terms)
    {
        // Checks run in order. Concept terms cancel a media request first, and a question without
        // a request word cancels it next. Exactly one media kind must then be named. Examples:
        // "find photos of eiffel tower" gives "image", "how does image encoding work" gives null,
        // and "show images and videos" gives null.
        if (terms.Any(MediaConceptTerms.Contains) || ContainsAny(query, "编码", "解码", "模型", "接口", "原理", "算法", "文档", "教程", "实现"))
            return null;
        bool request = terms.Any(QueryRequestWords.Contains) || ContainsAny(query, "寻找", "查找", "搜索", "检索", "找到", "展示", "显示", "获取");
        bool question = terms.Any(QueryQuestionWords.Contains) || ContainsAny(query, "如何", "怎么", "为什么", "原理", "支持");
        if (!request && question) return null;
        bool image = terms.Any(ImageQueryTerms.Contains) || ContainsAny(query, "图片", "图像", "照片", "相片", "海报", "宣传画", "宣传图", "插画", "截图");
        bool audio = terms.Any(AudioQueryTerms.Contains) || ContainsAny(query, "音频", "声音", "录音", "播客", "歌曲", "音乐");
        bool video = terms.Any(VideoQueryTerms.Contains) || ContainsAny(query, "视频", "影片", "录像");
        if ((image ? 1 : 0) + (audio ? 1 : 0) + (video ? 1 : 0) != 1) return null;
        return image ? "image" : audio ? "audio" : "video";
    }

    private static bool MatchesMedia(KnowledgeDocument document, string requested)
    {
        // A content type such as "image/png" matches "image", ignoring case. The extension is only
        // consulted when the content type does not match.
        if (document.ContentType?.StartsWith(requested + "/", StringComparison.OrdinalIgnoreCase) == true)
            return true;
        // Otherwise fall back to the file extension.
        string? extensionMedia = Path.GetExtension(document.FileName).ToLowerInvariant() switch
        {
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp" or ".tif" or ".tiff" or ".svg" or ".heic" or ".heif" or ".avif" => "image",
            ".mp3" or ".wav" or ".m4a" or ".aac" or ".flac" or ".ogg" or ".opus" => "audio",
            ".mp4" or ".mov" or ".avi" or ".mkv" or ".webm" => "video",
            _ => null
        };
        return extensionMedia == requested;
    }

    private static string[] QueryTerms(string query)
    {
        // Example: "中文文档" tokenizes to 中, 文, 中文, 文文, 档, 文档. Since two-character tokens exist, the
        // result is 中文, 文文, 文档.
        string[] tokens = Tokenize(query).Distinct(StringComparer.Ordinal).ToArray();
        // A single Chinese token cannot distinguish, for example, 中文 from 英文. When a two-character
        // phrase is present, keep the phrases and discard the individual ideographs.
        return tokens.Any(term => IsCjkTerm(term) && term.EnumerateRunes().Count() == 2)
            ? tokens.Where(term => !IsCjkTerm(term) || term.EnumerateRunes().Count() > 1).ToArray()
            : tokens;
    }

    private static bool IsDuplicateEvidence(IndexedChunk first, IndexedChunk second,
        Dictionary<string, DuplicateFingerprint> fingerprints)
    {
        // Only chunks of the same document at the same location are compared. Identical text is
        // always a duplicate.
        if (first.Document.Id != second.Document.Id || first.Chunk.Location != second.Chunk.Location) return false;
        if (first.Chunk.Text == second.Chunk.Text) return true;
        bool firstOcr = first.Chunk.Location?.Page is not null
            && first.Chunk.Modality is "ocr" or "text";
        bool secondOcr = second.Chunk.Location?.Page is not null
            && second.Chunk.Modality is "ocr" or "text";
        // Near-duplicates are only considered between one OCR and one native text chunk on a page.
        if (!firstOcr || !secondOcr || first.Chunk.Modality == second.Chunk.Modality) return false;
        DuplicateFingerprint firstFingerprint = Fingerprint(first), secondFingerprint = Fingerprint(second);
        // Each side needs at least 12 shingles and the same sequence of digit-bearing tokens, so
        // differing numbers rule out a match.
        if (firstFingerprint.Shingles.Count < 12 || secondFingerprint.Shingles.Count < 12 || firstFingerprint.Numbers != secondFingerprint.Numbers) return false;
        int shared = firstFingerprint.Shingles.Count(secondFingerprint.Shingles.Contains);
        // The Jaccard similarity must be at least 0.9. Example: 20 and 20 shingles sharing 19 give
        // a union of 21, and 19 ≥ 18.9.
        return shared >= 0.9 * (firstFingerprint.Shingles.Count + secondFingerprint.Shingles.Count - shared);

        DuplicateFingerprint Fingerprint(IndexedChunk chunk)
        {
            // Fingerprints are cached per search in the caller's dictionary. The hashes are only
            // compared within the current process.
            if (fingerprints.TryGetValue(chunk.Key, out DuplicateFingerprint? existing)) return existing;
            string[] tokens = Tokenize(chunk.Chunk.Text).ToArray();
            var shingles = new HashSet<int>();
            for (int index = 2; index < tokens.Length; index++)
                shingles.Add(HashCode.Combine(tokens[index - 2], tokens[index - 1], tokens[index]));
            return fingerprints[chunk.Key] = new DuplicateFingerprint(shingles, string.Join('\0',
                tokens.Where(token => token.Any(char.IsDigit))));
        }
    }

    /// <summary>
    /// Serialized form of a document manifest. Document is only null in a malformed file, which
    /// Load rejects.
    /// </summary>
    private sealed class StoredDocument
    {
        public int Schema { get; set; }
        public KnowledgeDocument? Document { get; set; }
        public StoredChunk[] Chunks { get; set; } = Array.Empty<StoredChunk>();
    }
    /// <summary>
    /// Vector is set after embedding and replaced by a normalized copy during Load.
    /// </summary>
    private sealed class StoredChunk
    {
        public string Text { get; set; } = string.Empty;
        public KnowledgeLocation? Location { get; set; }
        public string? Modality { get; set; }
        public float[]? Vector { get; set; }
    }
    /// <summary>
    /// Index entry. Length is the chunk's token count and Terms its distinct terms, kept for
    /// posting removal.
    /// </summary>
    private sealed record IndexedChunk(string Key, KnowledgeDocument Document, StoredChunk Chunk, int Index, int Length, string[] Terms);
    /// <summary>
    /// Word-trigram hashes plus the digit-bearing tokens joined with NUL characters.
    /// </summary>
    private sealed record DuplicateFingerprint(HashSet<int> Shingles, string Numbers);
    /// <summary>
    /// Cuts the text to the budget without splitting a surrogate pair. Truncated tells the caller
    /// text was cut.
    /// </summary>
    private static KnowledgeSearchResult Result(IndexedChunk chunk, double score, int maximum)
    {
        int take = Math.Min(maximum, chunk.Chunk.Text.Length);
        if (take > 0 && take < chunk.Chunk.Text.Length && char.IsHighSurrogate(chunk.Chunk.Text[take - 1])) take--;
        return new KnowledgeSearchResult
        {
            Reference = chunk.Key, CollectionId = chunk.Document.CollectionId, DocumentId = chunk.Document.Id,
            FileName = chunk.Document.FileName, RelativePath = chunk.Document.RelativePath, Version = chunk.Document.Version,
            ChunkIndex = chunk.Index, DocumentChunkCount = chunk.Document.ChunkCount, Text = chunk.Chunk.Text[..take],
            Location = chunk.Chunk.Location, Modality = chunk.Chunk.Modality, Score = score,
            Status = chunk.Document.Status, Truncated = take < chunk.Chunk.Text.Length
        };
    }

    private static string Reference(KnowledgeDocument document, int index)
        => $"kb://{document.CollectionId}/{document.Id}@{document.Version}/{index}";

    private static (string CollectionId, string DocumentId, int Version, int Chunk) ParseReference(string? reference)
    {
        // Exactly three slash-separated parts, with the middle one split on '@'.
        if (reference is null || !reference.StartsWith("kb://", StringComparison.Ordinal) || reference.Length > 160)
            throw new ArgumentException("Invalid knowledge reference.", nameof(reference));
        string[] body = reference[5..].Split('/', StringSplitOptions.None);
        if (body.Length != 3) throw new ArgumentException("Invalid knowledge reference.", nameof(reference));
        string[] versioned = body[1].Split('@', StringSplitOptions.None);
        ValidateId(body[0], nameof(reference));
        if (versioned.Length != 2) throw new ArgumentException("Invalid knowledge reference.", nameof(reference));
        ValidateId(versioned[0], nameof(reference));
        // NumberStyles.None rejects signs and whitespace. The version must be positive and the
        // chunk index non-negative.
        if (!int.TryParse(versioned[1], NumberStyles.None, CultureInfo.InvariantCulture, out int version) || version <= 0 ||
            !int.TryParse(body[2], NumberStyles.None, CultureInfo.InvariantCulture, out int chunk) || chunk < 0)
            throw new ArgumentException("Invalid knowledge reference.", nameof(reference));
        return (body[0], versioned[0], version, chunk);
    }

    private static HashSet<string> Scope(IReadOnlyList<string> collectionIds)
    {
        ArgumentNullException.ThrowIfNull(collectionIds);
        // Up to 1000 IDs. Each must pass ValidateId, and duplicates collapse in the set.
        if (collectionIds.Count > 1000) throw new ArgumentException("Too many selected collections.", nameof(collectionIds));
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (string id in collectionIds) { ValidateId(id, nameof(collectionIds)); result.Add(id); }
        return result;
    }

    private static void ValidateId(string? id, string parameter)
    {
        // Matches the Guid "N" format used when IDs are created, and keeps IDs safe to use as file
        // names.
        if (id is null || id.Length != 32 || id.Any(c => !char.IsAsciiHexDigitLower(c)))
            throw new ArgumentException("Knowledge IDs must be 32 lowercase hexadecimal characters.", parameter);
    }

    private static void ValidateFileName(string name)
    {
        // Separators and control characters are rejected, so a file name can never form a path.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 512 || name is "." or ".." || name.Any(c => char.IsControl(c) || c is '/' or '\\'))
            throw new ArgumentException("A file name must contain 1–512 characters and no directory path or control characters.", nameof(name));
    }

    private static string DocumentName(KnowledgeDocument document) => document.RelativePath ?? document.FileName;

    private static void ValidateRelativePath(string? path, string fileName)
    {
        if (path is null) return;
        if (path.Length is 0 or > 2048) throw new ArgumentException("Source paths must contain 1–2048 characters.", nameof(path));
        string[] parts = path.Split('/');
        // Paths use forward slashes only, with no drive prefix and no empty, ".", or ".."
        // segments. The last segment must equal the file name. Example: "docs/intro.md" passes
        // with "intro.md", while "/docs/intro.md" fails on its empty first segment.
        if (path.Any(c => char.IsControl(c) || c == '\\') || path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' ||
            parts.Any(part => string.IsNullOrWhiteSpace(part) || part is "." or ".." || part.Length > 512) ||
            !string.Equals(parts[^1], fileName, StringComparison.Ordinal))
            throw new ArgumentException("Source paths must be relative, contain no traversal, and end with the uploaded file name.", nameof(path));
    }

    private void ValidateSearchBounds(int limit, int chars)
    {
        if (limit <= 0 || limit > _options.MaxSearchResults) throw new ArgumentOutOfRangeException(nameof(limit));
        if (chars <= 0 || chars > _options.MaxContextCharacters) throw new ArgumentOutOfRangeException(nameof(chars));
    }

    private static void ValidateOptions(KnowledgeOptions o)
    {
        // An overlap below half the chunk size guarantees every chunking step moves forward by
        // more than half a chunk.
        if (o.MaxFileBytes <= 0 || o.MaxStoredBytes <= 0 || o.MaxDocuments <= 0 || o.MaxCollections <= 0 ||
            o.MaxExtractedCharacters <= 0 || o.MaxSegments <= 0 || o.MaxChunksPerDocument <= 0 || o.MaxTotalChunks <= 0 ||
            o.ChunkCharacters is < 16 or > 32_000 || o.ChunkOverlapCharacters < 0 || o.ChunkOverlapCharacters >= o.ChunkCharacters / 2 ||
            o.MaxSearchResults is <= 0 or > 1000 || o.MaxContextCharacters is <= 0 or > 1_000_000 || o.MaxDocumentContextCharacters is <= 0 or > 1_000_000 || o.MaxQueryCharacters is <= 0 or > 100000 ||
            o.EmbeddingBatchSize is <= 0 or > 256 || o.MaxPdfOcrPages is < 0 or > 4096 || o.MaxPdfPagePixels is < 65_536 or > 64_000_000 ||
            o.MaxPdfEmbeddedImagePixels is < 1 or > 256_000_000 || o.PdfOcrPageTimeoutSeconds is < 1 or > 600)
            throw new ArgumentOutOfRangeException(nameof(o), "Knowledge limits must be positive and chunk overlap must be less than half the chunk size.");
    }

    private static void ValidateVectors(float[][]? vectors, int count, int dimensions)
    {
        // Provider output must have one finite vector of the configured width per input.
        if (vectors is null || vectors.Length != count || vectors.Any(v => v is null || v.Length != dimensions || v.Any(n => !float.IsFinite(n))))
            throw new InvalidDataException("Embedding provider returned an invalid count, dimension, or non-finite value.");
    }

    private static void ValidateSourceMetadata(KnowledgeLocation? location, string? modality)
    {
        if (modality?.Length > 64)
            throw new InvalidDataException("Source modality metadata exceeds 64 characters.");
        if (location is null) return;
        if (location.Sheet?.Length > 512 || location.Section?.Length > 1000 || location.Label?.Length > 1000)
            throw new InvalidDataException("Source location metadata exceeds its size limit.");
        // Comparisons against null values are false in C#, so only fields that are present are
        // checked. Ends may not precede their starts.
        if (location.Page < 1 || location.Row < 1 || location.EndRow < location.Row
            || location.StartLine < 1 || location.EndLine < location.StartLine
            || location.StartMilliseconds < 0 || location.EndMilliseconds < 0
            || location.EndMilliseconds < location.StartMilliseconds
            || location.StartSeconds is double startSeconds && (!double.IsFinite(startSeconds) || startSeconds < 0)
            || location.EndSeconds is double endSeconds && (!double.IsFinite(endSeconds) || endSeconds < 0)
            || location.EndSeconds < location.StartSeconds)
            throw new InvalidDataException("Source location has an invalid page, row, line, or timestamp.");
    }

    private static float[] Normalize(float[] vector)
    {
        // The norm is computed in double. Example: [3, 4] has norm 5 and becomes [0.6, 0.8].
        double norm = Math.Sqrt(vector.Sum(v => (double)v * v));
        if (norm <= 0 || double.IsNaN(norm) || double.IsInfinity(norm)) throw new InvalidDataException("Embedding provider returned a zero or invalid vector.");
        return vector.Select(v => (float)(v / norm)).ToArray();
    }

    private static double Dot(float[] first, float[] second)
    {
        float sum = 0;
        int index = 0;
        // Uses SIMD blocks of Vector<float>.Count lanes, then a scalar loop for the tail. Both
        // arrays must have the same length, which the dense candidate filter and ValidateVectors
        // ensure.
        for (; index <= first.Length - System.Numerics.Vector<float>.Count; index += System.Numerics.Vector<float>.Count)
            sum += System.Numerics.Vector.Dot(new System.Numerics.Vector<float>(first, index), new System.Numerics.Vector<float>(second, index));
        for (; index < first.Length; index++) sum += first[index] * second[index];
        return sum;
    }

    private void VerifyEmbeddingIdentity()
    {
        // Reads the provider's properties again on each call, so a change after construction is
        // detected.
        if (_embeddings?.ModelId != _embeddingModelId || _embeddings?.Dimensions != _embeddingDimensions)
            throw new InvalidOperationException("The embedding provider identity changed. Reopen the store with a stable provider and reindex affected documents.");
    }

    private KnowledgeCollection RequireCollection(string id)
    {
        if (!_collections.TryGetValue(id, out KnowledgeCollection? collection)) throw new KeyNotFoundException("Knowledge collection does not exist.");
        return collection;
    }

    private StoredDocument RequireDocument(string collection, string document)
    {
        RequireCollection(collection);
        // A document ID from another collection is reported as missing, the same as an unknown ID.
        if (!_documents.TryGetValue(document, out StoredDocument? stored) || stored.Document.CollectionId != collection)
            throw new KeyNotFoundException("Knowledge document does not exist in this collection.");
        return stored;
    }

    private static KnowledgeDocument PublicDocument(KnowledgeDocument document)
        => document with { Warnings = document.Warnings.ToArray() };

    private string CollectionPath(string id) => Path.Combine(_root, "collections", id + ".json");
    private string DocumentPath(string id) => Path.Combine(_root, "documents", id + ".json");
    private string ObjectPath(string hash) => Path.Combine(_root, "objects", hash);

    /// <summary>
    /// Callers hold _sync. The file is deleted only when no indexed document version references the
    /// hash.
    /// </summary>
    private void DeleteUnusedObject(string hash)
    {
        if (!_objectReferences.ContainsKey(hash)) TryDelete(ObjectPath(hash));
    }

    private void CollectUnreferencedObjects()
    {
        // Any file in objects not named by a loaded document's hash is removed at open.
        var referenced = _documents.Values.Select(d => d.Document.ContentHash).ToHashSet(StringComparer.Ordinal);
        foreach (string file in Directory.EnumerateFiles(Path.Combine(_root, "objects")))
            if (!referenced.Contains(Path.GetFileName(file))) TryDelete(file);
    }

    private static void RejectLink(string path)
    {
        // GetAttributes throws for a missing path, so callers only check paths that exist.
        if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Knowledge storage paths must not be symbolic links.");
    }

    private static void TryDelete(string path)
    {
        // Cleanup errors from locked or protected files are ignored. File.Delete on a missing file
        // does not throw.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Ordinal substring search, used for CJK phrases whether or not they fall on token boundaries.
    /// </summary>
    internal static bool ContainsAny(string text, params string[] phrases)
        => phrases.Any(phrase => text.Contains(phrase, StringComparison.Ordinal));

    /// <summary>Releases the writer lock after all mutating store operations have exited.</summary>
    public void Dispose()
    {
        // Holding the semaphore means no mutation is in progress, and none starts until disposal
        // finishes.
        _mutations.Wait();
        try
        {
            lock (_sync)
            {
                if (_disposed) return;
                // Monitor.Wait on the next line releases _sync while waiting, so finishing
                // searches can decrement the count and pulse.
                _disposed = true;
                while (_activeSearches > 0) Monitor.Wait(_sync);
                // The provider is disposed when it implements IDisposable, and the writer lock is
                // released even if that throws.
                try { (_embeddings as IDisposable)?.Dispose(); }
                finally { _writerLock.Dispose(); }
            }
        }
        finally { _mutations.Release(); }
    }
}
