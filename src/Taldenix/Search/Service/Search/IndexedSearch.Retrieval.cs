/*
 * Supplies the meaning-based half of a search. CosinesAsync streams every stored vector for the
 * query's model and records one similarity per chunk id in a dictionary the caller owns.
 * NearestAsync then walks that dictionary from most to least similar, keeps only chunks the
 * request may see, and turns them into candidates. Both fill collections the caller owns, so
 * whatever they added before a deadline stopped them remains usable by the caller.
 */
namespace Taldenix.Search.Service.Search;

using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Storage;
using Npgsql;

partial class IndexedSearch
{
    /// <summary>The stored vectors of one model.</summary>
    internal const string VectorsSql = """
        SELECT chunkid AS "ChunkId", vector AS "Vector" FROM index_vectors WHERE model = @p0
        """;

    /// <summary>Scores every stored vector of the expected size against the query vector.</summary>
    static async Task CosinesAsync(
        StoreTransaction db, Taldenix.Inference.Common.Embedding.EmbeddingResult embedded,
        Dictionary<long, float> result)
    {
        // VectorsSql binds the model fingerprint to @p0, so only vectors produced by the same
        // model as the query embedding are compared; rows are handled one by one as the stream
        // yields them.
        await foreach (var row in db.StreamAsync(VectorsSql, embedded.ModelFingerprint)
                           .ConfigureAwait(false))
        {
            // Rows whose blob is missing or not exactly 3072 bytes are skipped, so such a chunk
            // gets no score and cannot be found by meaning. Only the first query vector is used,
            // and a repeated chunk id keeps its last score.
            if (row["Vector"] is byte[] bytes && bytes.Length == 3072)
                result[row.Number("ChunkId")] =
                    SemanticSearch.Cosine(bytes, embedded.Vectors[0]);
        }
    }

    /// <summary>Materialises eligible chunks in descending similarity, one
    /// block at a time, until one more than the limit is found.</summary>
    async Task NearestAsync(
        StoreTransaction db, SearchEligibility eligibility, SearchHits hits,
        Dictionary<long, float> cosines, string? terms,
        SearchRequest request, List<SearchCandidate> result)
    {
        var comparison = request.CaseSensitive
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Ties in similarity are broken by ascending chunk id, so the order is stable. Blocks of
        // EligibilityBatch ids bound each eligibility query; for example, 600 scored chunks take
        // at most three queries.
        foreach (var block in cosines.OrderByDescending(p => p.Value)
                     .ThenBy(p => p.Key).Chunk(EligibilityBatch))
        {
            // The eligibility values fill @p0 to @p5 and the block's chunk ids bind to @p6, so
            // only the chunks of this block that the request may see come back.
            var rows = await db.RowsAsync(NearestSql,
                [.. eligibility.Parameters, block.Select(p => p.Key).ToArray()])
                .ConfigureAwait(false);
            var itemFor = rows.ToDictionary(row => row.Number("ChunkId"),
                row => row.Number("ItemId"));
            // The block's similarity order, not the row order, drives this loop.
            foreach (var (chunkId, cosine) in block)
            {
                // A chunk absent from the rows is ineligible and is skipped without counting
                // toward the limit.
                if (!itemFor.TryGetValue(chunkId, out var itemId)) continue;
                var hit = await hits.BuildAsync(db, itemId, chunkId, lexical: false, cosine)
                    .ConfigureAwait(false);
                if (hit is null) continue;
                // Lexical evidence is set when a file or Git file's title contains the whole
                // query, or when the chunk's text matches the literal terms. The database check
                // runs only when the title test fails and terms exist.
                var evidence = hit.Kind is SearchItemKind.File or SearchItemKind.GitFile
                    && hit.Title.Contains(request.Query, comparison)
                    || terms is not null && await db.OneAsync(ChunkTermsSql,
                        new PostgreSqlText(terms), chunkId).ConfigureAwait(false) is not null;
                // The similarity becomes the candidate's score, and the hit's evidence keeps its
                // other fields with only LexicalMatch replaced.
                result.Add(new SearchCandidate(hit with { Evidence = hit.Evidence with
                    { LexicalMatch = evidence } }, chunkId, cosine));
                // Candidates come in descending similarity, so later ones
                // cannot enter the top results.
                if (result.Count > request.Limit) return;
            }
        }
    }
}
