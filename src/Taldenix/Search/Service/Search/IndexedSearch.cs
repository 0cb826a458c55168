/*
 * Answers a search request inside one read transaction under a time budget. SearchAsync validates
 * the request and embeds the query for Combined and Meaning modes. It then runs the lexical steps
 * the mode allows (path names, ranked terms, or a full text scan) into one candidate collector,
 * scores vectors, and merges the lists by reciprocal-rank fusion or picks one of them. A deadline
 * inside a step only marks sources incomplete on the shared coverage list, while a deadline
 * elsewhere returns whatever was gathered. The SQL constants share one eligibility filter whose
 * first six parameters come from SearchEligibility.
 */
namespace Taldenix.Search.Service.Search;

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Taldenix.LocalServices;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;
using Npgsql;

/// <summary>Validates, embeds, queries, ranks and materialises one search.</summary>
internal sealed partial class IndexedSearch
{
    /// <summary>
    /// Budget subtracts this from the remaining time, so the embedding call and the database scope
    /// leave one second of the deadline unspent.
    /// </summary>
    static readonly TimeSpan Reserve = TimeSpan.FromSeconds(1);
    readonly StoreDatabase database;
    readonly Guid storeId;
    readonly SemanticSearch semantic;
    readonly ContentReader reader;
    /// <summary>
    /// Handed unchanged to CoverageAsync on every search.
    /// </summary>
    readonly Func<Guid, bool> runtimePending;

    public IndexedSearch(
        StoreDatabase database, Guid storeId, SemanticSearch semantic,
        ContentReader reader, Func<Guid, bool>? runtimePending = null)
    {
        this.database = database;
        this.storeId = storeId;
        this.semantic = semantic;
        this.reader = reader;
        this.runtimePending = runtimePending!;
    }

    /// <summary>Answers one search request within the remaining time.</summary>
    internal async Task<SearchReply<SearchResult>> SearchAsync(
        SearchRequest request, Func<TimeSpan> remaining,
        CancellationToken token = default)
    {
        // Set by any step that ran out of time, including the embedding; at the end it marks every
        // source with SearchStopped.
        var stopped = false;
        // Kept outside the try so a deadline outside a guarded step still returns what was found.
        List<SourceCoverage>? partialCoverage = null;
        SearchCandidates? partialCandidates = null;
        List<SearchCandidate>? partialMeanings = null;

        // Runs one retrieval step; a step cut short by the request deadline keeps
        // the hits found so far, and the interruption is reported at the end.
        async Task WordStepAsync(Func<Task> step)
        {
            // Only StoreTimeExpired is absorbed; other exceptions, including cancellation through
            // the caller's token, reach the handlers of SearchAsync or its caller.
            try { await step().ConfigureAwait(false); }
            catch (StoreTimeExpired) { stopped = true; }
        }

        try
        {
            // Validation runs before any database or embedding work and reports only the first bad
            // field.
            var validation = Validate(request);
            if (validation is not null)
                return Failure(SearchErrorKind.InvalidRequest,
                    "The search or read request is invalid: " + validation + ".", validation);
            // The regex object is built in every mode, but only Regex mode checks the pattern
            // here. An invalid pattern throws RegexParseException, which becomes an InvalidPattern
            // failure naming the query field.
            var regex = new RegexSearch(request.Query, request.CaseSensitive, remaining);
            if (request.Mode == SearchMode.Regex)
                regex.Validate();
            Taldenix.Inference.Common.Embedding.EmbeddingResult? embedded = null;
            if (request.Mode is SearchMode.Combined or SearchMode.Meaning)
            {
                // The linked source cancels on either the caller's token or the budget; for
                // example, with 5 s remaining the embedding gets 4 s.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                cancellation.CancelAfter(Budget(remaining));
                try
                {
                    // If only the budget fires, the exception filter absorbs the cancellation and
                    // the search goes on without an embedding; if the caller cancelled, the
                    // exception propagates.
                    embedded = await semantic.EmbedAsync(request.Query, cancellation.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { stopped = true; }
            }
            // One read transaction serves every step below and is disposed when SearchAsync
            // returns.
            await using var db = await database.ReadAsync(token).ConfigureAwait(false);
            // Bounds this transaction's work to the budget measured now, after the embedding has
            // used its share.
            using var scope = db.Within(Budget(remaining));
            // A requested source that no longer exists refuses the whole request.
            foreach (var source in request.SourceIds)
            {
                // Each requested source costs one lookup; an empty SourceIds list skips the check.
                if (await db.OneAsync("SELECT id FROM sources WHERE id = @p0", source)
                    .ConfigureAwait(false) is null)
                    return Failure(SearchErrorKind.InvalidRequest,
                        "The search or read request is invalid: sourceIds.", "sourceIds");
            }
            // Meaning-only search without a processor is a capability failure; an
            // interrupted embedding goes on and is reported as incomplete.
            if (embedded is null && request.Mode == SearchMode.Meaning && !stopped)
                return Failure(SearchErrorKind.Capability,
                    "Meaning-based search is unavailable with the configured processor.");
            // Built from the request alone. Its Parameters feed every eligibility-filtered query,
            // and its coverage list receives every incomplete mark.
            var eligibility = new SearchEligibility(request);
            var hits = new SearchHits(storeId, request.Git);
            var coverage = await eligibility.CoverageAsync(db, runtimePending).ConfigureAwait(false);
            partialCoverage = coverage;
            // Created with Limit + 1, the same one-extra count the queries fetch, so the reply can
            // flag that results exceed the limit.
            var lexical = new SearchCandidates(request.Limit + 1);
            partialCandidates = lexical;
            // Null when the query holds no letters, digits or underscores, which disables the
            // ranked term step, Words mode and the chunk-term evidence check.
            var terms = LiteralTerms(request.Query);
            var comparison = request.CaseSensitive
                ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // A step cut short by the deadline keeps the other steps' hits; the
            // interruption is reported on the coverage.
            if ((request.Mode is SearchMode.Combined or SearchMode.Names)
                && request.Domain != SearchDomain.Indexed && request.Query.Length >= 3)
            {
                // This step runs only in Combined and Names mode, outside the Indexed domain, and
                // for queries of at least three characters; for example, "ab" skips it.
                await WordStepAsync(async () =>
                {
                    // The escaped pattern binds to @p6 and the row limit to @p7, after the
                    // eligibility values.
                    var rows = await db.RowsAsync(NameSql, [.. eligibility.Parameters,
                        new PostgreSqlText(NamePattern(request.Query)), request.Limit + 1])
                        .ConfigureAwait(false);
                    foreach (var row in rows)
                    {
                        // Name hits carry chunk id 0 because they belong to an item rather than a
                        // chunk.
                        var hit = await hits.BuildAsync(db, row.Number("Id"), 0, lexical: true)
                            .ConfigureAwait(false);
                        // The database match is a lower-cased ILIKE, so the title is checked again
                        // with the request's case rule. Kept name hits get positive infinity as
                        // their score.
                        if (hit is not null && hit.Title.Contains(request.Query, comparison))
                            lexical.Add(new SearchCandidate(hit, 0, double.PositiveInfinity));
                    }
                }).ConfigureAwait(false);
            }
            if (request.Mode == SearchMode.Combined && terms is not null)
            {
                // The ranked term query gets its own bound of half the time remaining at this
                // point; for example, 4 s left gives 2 s.
                var rows = await db.WithinAsync(remaining() / 2,
                    () => db.RowsAsync(LexicalSql, [.. eligibility.Parameters,
                        new PostgreSqlText(terms), request.Limit + 1])).ConfigureAwait(false);
                // A null result means the bounded query did not finish. Every source is marked
                // with WordStepStopped, and stopped stays false, so SearchStopped is not added for
                // this case.
                if (rows is null)
                {
                    foreach (var source in coverage.Select(c => c.SourceId).Distinct().ToArray())
                        SearchEligibility.Incomplete(coverage, source, WordStepStopped);
                }
                else
                {
                    // Building hits is a guarded step of its own, so a deadline here keeps the
                    // hits already added.
                    await WordStepAsync(async () =>
                    {
                        foreach (var row in rows)
                        {
                            var hit = await hits.BuildAsync(db, row.Number("ItemId"),
                                row.Number("ChunkId"), lexical: true).ConfigureAwait(false);
                            // Rank is the ts_rank_cd score that LexicalSql casts to double
                            // precision.
                            if (hit is not null)
                                lexical.Add(new SearchCandidate(hit, row.Number("ChunkId"), (double)row["Rank"]));
                        }
                    }).ConfigureAwait(false);
                }
            }
            // Words and Regex modes scan the stored text instead of the term index.
            if (request.Mode is SearchMode.Words or SearchMode.Regex)
            {
                await WordStepAsync(() =>
                    MatchTextAsync(db, eligibility, hits, request, regex, terms, lexical,
                        coverage, token)).ConfigureAwait(false);
            }
            // The ranked lexical array is taken here, before any vector work, and is edited in
            // place below.
            var ranked = lexical.Ranked();
            var meanings = new List<SearchCandidate>();
            // Published before the meaning steps, so the deadline handler can fuse meanings found
            // up to an interruption.
            partialMeanings = meanings;
            if (embedded is not null)
            {
                var cosines = new Dictionary<long, float>();
                // If scoring is cut short, the dictionary holds only the vectors read so far, and
                // NearestAsync ranks just those.
                await WordStepAsync(() => CosinesAsync(db, embedded, cosines)).ConfigureAwait(false);
                await WordStepAsync(() =>
                    NearestAsync(db, eligibility, hits, cosines, terms, request, meanings)).ConfigureAwait(false);
                // Lexical hits whose chunk also has a score get SearchEvidence(true, cosine),
                // which replaces their whole evidence record.
                for (var index = 0; index < ranked.Length; index++)
                {
                    if (cosines.TryGetValue(ranked[index].ChunkId, out var cosine))
                        ranked[index] = ranked[index] with { Hit = ranked[index].Hit
                            with { Evidence = new SearchEvidence(true, cosine) } };
                }
                // A fresh share of the remaining time for the missing-vector check.
                using var afterSearch = db.Within(remaining() / 4);
                // Each source costs one MissingVectorSql probe that stops at the first eligible
                // chunk lacking a vector for this model; the source binds to @p6 and the
                // fingerprint to @p7.
                await WordStepAsync(async () =>
                {
                    foreach (var source in coverage.Select(c => c.SourceId).Distinct().ToArray())
                    {
                        var missing = await db.OneAsync(MissingVectorSql,
                            [.. eligibility.Parameters, source, embedded.ModelFingerprint]).ConfigureAwait(false);
                        if (missing is not null)
                            SearchEligibility.Incomplete(coverage, source,
                                "Embedding processing is unavailable for part of this source.");
                    }
                }).ConfigureAwait(false);
            }
            else if (request.Mode == SearchMode.Combined && !stopped)
            {
                // Combined mode without an embedding still answers from the lexical steps, but
                // every source is marked as lacking meaning search. When the embedding was cut
                // short, SearchStopped is reported instead.
                foreach (var source in coverage.Select(c => c.SourceId).Distinct().ToArray())
                    SearchEligibility.Incomplete(coverage, source, "Meaning-based search is unavailable with the configured processor.");
            }
            // Any absorbed deadline marks every source, including those whose own step finished.
            if (stopped)
                foreach (var source in coverage.Select(c => c.SourceId).Distinct().ToArray())
                    SearchEligibility.Incomplete(coverage, source, SearchStopped);
            // Meaning mode returns only the vector list, while Names, Words and Regex return only
            // the lexical list.
            var combined = request.Mode switch
            {
                SearchMode.Combined => Fuse(ranked, [.. meanings]),
                SearchMode.Meaning => [.. meanings],
                _ => ranked,
            };
            // The third argument flags that more results exist: the fused, lexical or meaning list
            // holds more than Limit entries, for example 11 for a Limit of 10.
            var result = new SearchResult(
                [.. combined.Take(request.Limit).Select(c => c.Hit)],
                coverage,
                combined.Length > request.Limit || ranked.Length > request.Limit
                    || meanings.Count > request.Limit);
            return new SearchReply<SearchResult>(result, null);
        }
        catch (RegexParseException error)
        {
            // error.Error is the parse error kind, and the field reported is query.
            return Failure(SearchErrorKind.InvalidPattern,
                $"The search pattern is invalid: {error.Error}.", "query");
        }
        catch (StoreTimeExpired)
        {
            // A deadline that expires outside a guarded step keeps the hits found so far and marks
            // every source incomplete; before coverage exists it is reported as a failure.
            if (partialCoverage is null || partialCandidates is null)
                return Failure(SearchErrorKind.ContentUnreadable,
                    "The indexed content could not be read (StoreTimeExpired): " + SearchStopped);
            // Every known source is marked stopped. The hits come from the lexical collector and
            // any meaning list, fused or chosen as on the normal path.
            foreach (var source in partialCoverage.Select(c => c.SourceId).Distinct().ToArray())
                SearchEligibility.Incomplete(partialCoverage, source, SearchStopped);
            var found = partialCandidates.Ranked();
            SearchCandidate[] kept = request.Mode switch
            {
                SearchMode.Combined => Fuse(found, [.. partialMeanings ?? []]),
                SearchMode.Meaning => [.. partialMeanings ?? []],
                _ => found,
            };
            // Here only the length of the kept list decides the truncation flag.
            return new SearchReply<SearchResult>(new SearchResult(
                [.. kept.Take(request.Limit).Select(c => c.Hit)], partialCoverage,
                kept.Length > request.Limit), null);
        }
        catch (Exception error) when (error is NpgsqlException or DecoderFallbackException)
        {
            // Database and text-decoding errors become ContentUnreadable with the exception type
            // and message; other exceptions propagate.
            return Failure(SearchErrorKind.ContentUnreadable,
                "The indexed content could not be read (" + error.GetType().Name + "): " + error.Message);
        }
    }

    /// <summary>
    /// Subtracts the reserve from the time left and floors the result at zero; for example, 5 s
    /// gives 4 s and 0.6 s gives zero. Each call reads the clock anew.
    /// </summary>
    static TimeSpan Budget(Func<TimeSpan> remaining)
    {
        var view = remaining() - Reserve;
        return view > TimeSpan.Zero ? view : TimeSpan.Zero;
    }

    /// <summary>
    /// Number of chunk ids NearestAsync checks for eligibility per query.
    /// </summary>
    const int EligibilityBatch = 256;

    /// <summary>Scans the decompressed text of every eligible item once.</summary>
    async Task MatchTextAsync(
        StoreTransaction db, SearchEligibility eligibility, SearchHits hits,
        SearchRequest request, RegexSearch regex, string? terms,
        SearchCandidates candidates, List<SourceCoverage> coverage,
        CancellationToken token)
    {
        // Words mode with no term has nothing to search and adds no candidates; Regex mode scans
        // regardless.
        if (request.Mode == SearchMode.Words && terms is null) return;
        // Items come in id order, so the set scanned before a timeout is deterministic.
        var rows = await db.RowsAsync(LiteralItemsSql, eligibility.Parameters)
            .ConfigureAwait(false);
        // One blob reader serves the whole scan and is disposed when the method ends.
        await using var blobs = reader.OpenBlobs();
        foreach (var row in rows)
        {
            var itemKind = row.Number("Kind");
            // Kind 0 items are read by message id and other kinds by record id; kind 1 is a
            // record, and any other value is treated as a file.
            var contentId = itemKind == 0 ? row.Id("MessageId")
                : itemKind == 1 ? row.Id("RecordId") : row.Id("RecordId");
            var kind = itemKind == 0 ? SearchItemKind.Message
                : itemKind == 1 ? SearchItemKind.Record : SearchItemKind.File;
            var details = await reader.TextAsync(db, kind, contentId, blobs, token)
                .ConfigureAwait(false);
            // Items without readable text are skipped and leave coverage unchanged.
            if (details.Text is null) continue;
            // A match is mapped to the indexed chunk that covers its offset.
            var text = details.Text;
            // Match offsets are compared with chunk byte ranges and passed to ExcerptAt over these
            // UTF-8 bytes, so they are used as byte offsets.
            var bytes = Encoding.UTF8.GetBytes(text);
            // Chunks without a start byte are excluded. Ordering by start and then id makes
            // FirstOrDefault pick the earliest chunk when ranges overlap.
            var chunks = await db.RowsAsync("""
                SELECT id AS "Id", startbyte AS "StartByte", bytelength AS "ByteLength" FROM index_chunks
                WHERE itemid = @p0 AND startbyte IS NOT NULL ORDER BY startbyte, id
                """, row.Number("Id")).ConfigureAwait(false);
            try
            {
                // A pattern that exceeds the remaining time marks its source
                // incomplete rather than failing the search.
                var found = request.Mode == SearchMode.Regex
                    ? regex.Find(text, token)
                    : LiteralSearch.Find(text, request.Query, request.CaseSensitive, token);
                foreach (var match in found)
                {
                    // A match inside a chunk's range from start up to start plus length picks that
                    // chunk, else the last chunk starting at or before the offset, else none. With
                    // 100-byte chunks at 0 and 100, offset 150 picks the second; if the second
                    // were 20 bytes long, offset 150 would still fall back to it. An empty chunk
                    // list yields chunk id 0.
                    var chunk = chunks.FirstOrDefault(c => c.Number("StartByte") <= match.Offset
                        && c.Number("StartByte") + c.Number("ByteLength") > match.Offset)
                                ?? chunks.LastOrDefault(c => c.Number("StartByte") <= match.Offset);
                    var located = new TextMatchHit(match.Offset, match.Line,
                        match.LastLine, SearchHits.ExcerptAt(bytes, match.Offset));
                    // Each match becomes its own hit, so one item can contribute several
                    // candidates, all with score 0.
                    var hit = await hits.BuildAsync(db, row.Number("Id"),
                        chunk?.Number("Id") ?? 0, lexical: true, match: located)
                        .ConfigureAwait(false);
                    if (hit is not null)
                        candidates.Add(new SearchCandidate(hit, chunk?.Number("Id") ?? 0, 0));
                }
                // After a scan without a timeout the loop moves to the next item; only the timeout
                // path reaches the break below.
                continue;
            }
            catch (RegexMatchTimeoutException)
            {
                // Only the source of the item being scanned is marked, and an item without a
                // source id adds no mark.
                if (row.OptionalId("SourceId") is { } timedOut)
                    SearchEligibility.Incomplete(coverage, timedOut,
                        "The search pattern exceeded the request's remaining time.");
            }
            break;  // a timed-out pattern ends the scan
        }
    }

    /// <summary>
    /// Each list adds 1 / (61 + index) per candidate, so positions matter and raw scores do not. A
    /// candidate first in words and third in meanings scores 1/61 + 1/63 ≈ 0.0323, ahead of one
    /// first in a single list at 1/61 ≈ 0.0164.
    /// </summary>
    static SearchCandidate[] Fuse(SearchCandidate[] words, SearchCandidate[] meanings)
    {
        // Reciprocal-rank fusion with K = 60, keyed by candidate.
        var scores = new Dictionary<string, SearchCandidate>(StringComparer.Ordinal);
        foreach (var list in new[] { words, meanings })
            for (var index = 0; index < list.Length; index++)
            {
                var candidate = list[index];
                var contribution = 1.0 / (60 + index + 1);
                // The first occurrence of a key supplies the candidate kept, and later ones only
                // add to its score, so for a shared key the lexical record wins over the meaning
                // one.
                scores[candidate.Key] = scores.TryGetValue(candidate.Key, out var current)
                    ? current with { Score = current.Score + contribution }
                    : candidate with { Score = contribution };
            }
        // Fused candidates are ordered with the shared SearchCandidates.Ranking comparer.
        return [.. scores.Values.Order(SearchCandidates.Ranking)];
    }

    static string? LiteralTerms(string query)
    {
        // Runs of letters, digits and underscores become quoted words joined with OR for
        // websearch_to_tsquery, with duplicates dropped by ordinal comparison; for example,
        // "foo-bar foo" yields "foo" OR "bar".
        var parts = Regex.Matches(query, @"[\p{L}\p{N}_]+").Select(m => $"\"{m.Value}\"")
            .Distinct(StringComparer.Ordinal).ToArray();
        // A query of punctuation alone gives null, which the callers treat as having no term
        // search.
        return parts.Length == 0 ? null : string.Join(" OR ", parts);
    }

    /// <summary>A lower-case ILIKE pattern that contains the query, with its
    /// wildcards escaped.</summary>
    static string NamePattern(string query)
    {
        // Begins with % and is closed with % below, so the name may contain the query anywhere.
        var pattern = new StringBuilder("%", query.Length + 2);
        foreach (var character in query.ToLowerInvariant())
        {
            // The backslash is ILIKE's default escape character; for example, "50%_A" becomes
            // %50\%\_a%.
            if (character is '%' or '_' or '\\')
                pattern.Append('\\');
            // NUL characters become spaces, since PostgreSQL text cannot hold them.
            pattern.Append(character == '\0' ? ' ' : character);
        }
        return pattern.Append('%').ToString();
    }

    /// <summary>The name of the first invalid request field, or null.</summary>
    static string? Validate(SearchRequest request)
    {
        // Checks run in order and the first failure wins; for example, a blank query is reported
        // as query even when the limit is also out of range.
        if (string.IsNullOrWhiteSpace(request.Query))
            return "query";
        // Undefined enum values are refused, and so is a Names search in the Indexed domain, where
        // the name step never runs.
        if (!Enum.IsDefined(request.Domain) || !Enum.IsDefined(request.Mode)
            || request.Domain == SearchDomain.Indexed && request.Mode == SearchMode.Names)
            return "domain or mode";
        // The limit must lie between 1 and 100 inclusive.
        if (request.Limit is < 1 or > 100)
            return "limit";
        // A null list is invalid but an empty one is allowed; any empty GUID fails.
        if (request.SourceIds is null || request.SourceIds.Any(id => id == Guid.Empty))
            return "sourceIds";
        // An account key is required unless the domain is Sources.
        if (request.Domain != SearchDomain.Sources && string.IsNullOrWhiteSpace(request.AccountKey))
            return "accountKey";
        // The Git selection needs a defined kind and non-null entries with non-empty ids, and it
        // must list branches exactly when its kind is SelectedRetainedBranches.
        if (request.Git is null || !Enum.IsDefined(request.Git.Kind) || request.Git.Branches is null
            || request.Git.Branches.Any(b => b is null || b.RepositoryId == Guid.Empty || b.BranchId == Guid.Empty)
            || (request.Git.Kind == GitSelectionKind.SelectedRetainedBranches
                ? request.Git.Branches.Count == 0
                : request.Git.Branches.Count != 0))
            return "git";
        return null;
    }

    /// <summary>
    /// Failures carry no result, and field stays null when no single field is at fault.
    /// </summary>
    static SearchReply<SearchResult> Failure(SearchErrorKind kind, string message, string? field = null)
        => new SearchReply<SearchResult>(null, new SearchError(kind, message, field));

    /// <summary>Candidate path-name matches.</summary>
    internal const string NameSql = """
        SELECT i.id AS "Id" FROM index_names nm JOIN index_items i ON i.id = nm.itemid
        WHERE nm.searchname ILIKE @p6 AND i.kind = 2 AND (
          (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
               WHERE n.id = i.messageid AND s.accountkey = @p0::text))
          OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
          OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
              AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                    (f.sourceid IS NOT NULL AND (
                         f.repositoryid IS NULL
                      OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                      OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                      OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                            WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                 OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                       JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                       WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
        ) LIMIT @p7
        """;

    /// <summary>Ranked lexical retrieval over eligible chunks.</summary>
    internal const string LexicalSql = """
        SELECT c.id AS "ChunkId", i.id AS "ItemId", ts_rank_cd(t.document, query)::double precision AS "Rank"
        FROM websearch_to_tsquery('simple', @p6) query, index_terms t
        JOIN index_chunks c ON c.id = t.chunkid JOIN index_items i ON i.id = c.itemid
        WHERE t.document @@ query AND (
          (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
               WHERE n.id = i.messageid AND s.accountkey = @p0::text))
          OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
          OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
              AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                    (f.sourceid IS NOT NULL AND (
                         f.repositoryid IS NULL
                      OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                      OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                      OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                            WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                 OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                       JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                       WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
        ) ORDER BY "Rank" DESC, i.id, c.id LIMIT @p7
        """;

    /// <summary>Whether one chunk matches the literal terms.</summary>
    internal const string ChunkTermsSql =
        "SELECT chunkid FROM index_terms WHERE chunkid = @p1 AND document @@ websearch_to_tsquery('simple', @p0)";

    /// <summary>The first missing vector among eligible chunks, if any.</summary>
    internal const string MissingVectorSql = """
        SELECT 1 FROM index_items i JOIN index_chunks c ON c.itemid = i.id
        WHERE i.sourceid = @p6 AND (
          (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
               WHERE n.id = i.messageid AND s.accountkey = @p0::text))
          OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
          OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
              AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                    (f.sourceid IS NOT NULL AND (
                         f.repositoryid IS NULL
                      OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                      OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                      OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                            WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                 OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                       JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                       WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
        )AND NOT EXISTS (SELECT 1 FROM index_vectors v WHERE v.chunkid = c.id AND v.model = @p7) LIMIT 1
        """;

    /// <summary>The eligible chunks among one candidate block.</summary>
    internal const string NearestSql = """
        SELECT c.id AS "ChunkId", i.id AS "ItemId" FROM index_chunks c JOIN index_items i ON i.id = c.itemid
        WHERE c.id = ANY(@p6) AND (
          (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
               WHERE n.id = i.messageid AND s.accountkey = @p0::text))
          OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
          OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
              AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                    (f.sourceid IS NOT NULL AND (
                         f.repositoryid IS NULL
                      OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                      OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                      OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                            WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                 OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                       JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                       WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
        )
        """;

    /// <summary>All eligible index items, in id order.</summary>
    internal const string LiteralItemsSql = """
        SELECT i.id AS "Id", i.kind AS "Kind", i.messageid AS "MessageId",
               i.recordid AS "RecordId", i.sourceid AS "SourceId"
        FROM index_items i
        WHERE (
          (@p4::boolean AND i.kind = 0 AND EXISTS (SELECT 1 FROM history_nodes n JOIN sessions s ON s.id = n.originid
               WHERE n.id = i.messageid AND s.accountkey = @p0::text))
          OR (@p4::boolean AND i.kind = 1 AND EXISTS (SELECT 1 FROM records r WHERE r.id = i.recordid AND r.accountkey = @p0::text))
          OR (@p5::boolean AND i.kind = 2 AND (@p1::uuid[] IS NULL OR i.sourceid = ANY(@p1::uuid[]))
              AND EXISTS (SELECT 1 FROM files f WHERE f.recordid = i.recordid AND (
                    (f.sourceid IS NOT NULL AND (
                         f.repositoryid IS NULL
                      OR (@p2::text = 'CurrentWorkingCopies' AND EXISTS (SELECT 1 FROM worktree_files w WHERE w.fileid = f.recordid))
                      OR (@p2::text = 'AllRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c WHERE c.fileid = f.recordid))
                      OR (@p2::text = 'SelectedRetainedBranches' AND EXISTS (SELECT 1 FROM file_commits c
                            WHERE c.fileid = f.recordid AND c.branchid = ANY(@p3::uuid[])))))
                 OR (f.sourceid IS NULL AND @p0::text IS NOT NULL AND EXISTS (SELECT 1 FROM message_attachments a
                       JOIN history_nodes n ON n.id = a.messageid JOIN sessions s ON s.id = n.originid
                       WHERE a.fileid = f.recordid AND s.accountkey = @p0::text)))))
        ) ORDER BY i.id
        """;
}
