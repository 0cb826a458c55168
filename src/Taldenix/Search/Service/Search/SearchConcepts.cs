/*
 * Builds the account, domain, source and Git filter that search queries embed, reports how
 * completely each source is indexed, and embeds queries for semantic ranking. SearchEligibility
 * packs request fields into positional parameters @p0 to @p5, which the Sql fragment reads.
 * CoverageAsync reuses the source filter from that parameter array. SemanticSearch turns a query
 * into a unit-length 768-float vector, and Cosine compares it with a stored embedding held as
 * bytes.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Numerics.Tensors;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Search.Contracts;
using Npgsql;

namespace Taldenix.Search.Service.Search;

internal sealed record TextMatchHit(long Offset, long Line, long LastLine, string Excerpt);

internal sealed class SearchEligibility
{
    internal const string Sql =
        """
        (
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

    internal SearchEligibility(string account, SearchDomain domain, IReadOnlyList<Guid> sources, GitSelection git)
    {
        // The order must match @p0 to @p5. An empty source list becomes null, meaning any source.
        // The Git kind name is compared with string literals in Sql. For example,
        // SearchDomain.Files gives @p4 false and @p5 true.
        Parameters =
        [
            account,
            sources.Count == 0 ? null : sources.ToArray(),
            git.Kind.ToString(),
            git.Branches.Select(branch => branch.BranchId).ToArray(),
            domain is SearchDomain.All or SearchDomain.Records,
            domain is SearchDomain.All or SearchDomain.Files
        ];
        // The source filter is kept so CoverageAsync can bind it as its own @p0.
        SourceFilter = Parameters[1];
    }

    internal SearchEligibility(SearchRequest request) : this(request.AccountKey, request.Domain, request.SourceIds, request.Git) { }

    internal object?[] Parameters { get; }
    private object? SourceFilter { get; }

    /// <summary>
    /// One source can receive several entries: Unavailable from its availability, Pending from its
    /// pending count or from runtimePending, and Unavailable from its unavailable items. Complete
    /// is added only if none of these applied. For example, availability 0, pending count 2 and
    /// unavailable count 0 give one Pending entry.
    /// </summary>
    internal async Task<List<SourceCoverage>> CoverageAsync(
        Storage.StoreTransaction db, Func<Guid, bool>? runtimePending)
    {
        var result = new List<SourceCoverage>();
        foreach (var row in await db.RowsAsync(
            "SELECT id AS \"Id\", availability AS \"Availability\", unavailablereason AS \"UnavailableReason\",\n" +
            "       pendingcount AS \"PendingCount\", unavailablecount AS \"UnavailableCount\"\n" +
            "FROM sources WHERE @p0::uuid[] IS NULL OR id = ANY(@p0::uuid[])", SourceFilter).ConfigureAwait(false))
        {
            var id = row.Id("Id");
            if (row.Number("Availability") != 0)
            {
                result.Add(new SourceCoverage(id, CoverageState.Unavailable, row.Text("UnavailableReason")));
            }

            if (row.Number("PendingCount") > 0 || runtimePending?.Invoke(id) == true)
            {
                result.Add(new SourceCoverage(id, CoverageState.Pending, null));
            }

            if (row.Number("UnavailableCount") > 0)
            {
                // Only one reason is read, from any single item in state 2 for the source, because
                // the query uses LIMIT 1 without ordering.
                var marker = await db.OneAsync(
                    "SELECT reason AS \"Reason\" FROM index_items WHERE sourceid = @p0 AND state = 2 LIMIT 1", id)
                    .ConfigureAwait(false);
                result.Add(new SourceCoverage(id, CoverageState.Unavailable, marker?.Text("Reason")));
            }

            if (!result.Any(c => c.SourceId == id))
            {
                result.Add(new SourceCoverage(id, CoverageState.Complete, null));
            }
        }

        return result;
    }

    /// <summary>
    /// The source's Complete entry is replaced by an Unavailable entry with the given reason. An
    /// equal entry already in the list is not added again.
    /// </summary>
    internal static void Incomplete(List<SourceCoverage> coverage, Guid source, string? reason)
    {
        coverage.RemoveAll(c => c.SourceId == source && c.State == CoverageState.Complete);
        var marker = new SourceCoverage(source, CoverageState.Unavailable, reason);
        if (!coverage.Contains(marker)) coverage.Add(marker);
    }
}

internal sealed class SemanticSearch
{
    private IEmbeddingInference engine;
    private string modelId;
    private Func<CancellationToken, Task<bool>> installed;

    public SemanticSearch(IEmbeddingInference embeddings, string modelId, Func<CancellationToken, Task<bool>> installed)
    {
        this.engine = embeddings;
        this.modelId = modelId;
        this.installed = installed;
    }

    /// <summary>
    /// Any failed check returns null instead of a vector: the model not installed, a vector count
    /// other than one, a size other than 768, a non-finite value, a blank fingerprint, or a zero or
    /// non-finite norm.
    /// </summary>
    internal async Task<EmbeddingResult?> EmbedAsync(string query, CancellationToken token)
    {
        try
        {
            if (!await installed(token).ConfigureAwait(false)) return null;
            var result = await engine.EmbedAsync(new EmbeddingRequest
            {
                ModelId = modelId,
                Inputs = [new TextEmbeddingInput(query)],
                Kind = EmbeddingInputKind.Query
            }, token).ConfigureAwait(false);
            if (result.Vectors.Count != 1) return null;
            var vector = result.Vectors[0];
            if (result.Dimensions != 768 || vector.Length != 768 ||
                vector.Any(value => !float.IsFinite(value)) || string.IsNullOrWhiteSpace(result.ModelFingerprint)) return null;
            var norm = TensorPrimitives.Norm(vector);
            if (!float.IsFinite(norm) || norm <= 0) return null;
            // The vector is divided in place, so the returned result holds a unit-length query.
            // For example, a vector with norm 2 has every value halved.
            TensorPrimitives.Divide(vector, norm, vector);
            return result;
        }
        // An unavailable model or an over-long query yields no embedding.
        catch (Exception exception) when (exception is InferenceException or EmbeddingInputTooLongException) { return null; }
    }

    /// <summary>
    /// Reads 768 little-endian floats, which means 3072 bytes, and returns their dot product with
    /// the query. This equals the cosine only when both vectors have unit length, and EmbedAsync
    /// ensures that for the query.
    /// </summary>
    internal static float Cosine(byte[] bytes, float[] query)
    {
        var document = new float[768];
        for (var i = 0; i < document.Length; i++) document[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 4));
        return TensorPrimitives.Dot(query, document);
    }
}
