/*
 * Stores an inference payload as one delta row plus entry rows, and rebuilds it later. Create
 * hashes the whole content and splits a JSON payload into a header and its entries. When a parent
 * row of the same format can be extended, it keeps the leading entries whose hashes match the
 * parent's and emits rows only for the rest. Read joins the header with a full, ordered entry list
 * and rejects the result unless its length and SHA-256 equal the stored ones. Matches and
 * CanRetain are the checks for reusing or extending a parent.
 */
using Taldenix.Agent.Host.Core.Inference;
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.Infrastructure.ContextDeltas;

public static class ContextDeltaCodec
{
    public const int MaxDepth = 256;

    public static bool Matches(ContextDeltaRow parent, InferencePayload payload) =>
        parent.Length == payload.Content.Length &&
        parent.FormatKind == payload.Format.Kind &&
        parent.FormatVersion == payload.Format.Version &&
        parent.Sha256.AsSpan().SequenceEqual(SHA256.HashData(payload.Content.Span));

    /// <summary>
    /// Only a parent that was itself split can be extended, and chains stop below MaxDepth: a
    /// parent at depth 254 yields a child at 255, while a parent at 255 is refused.
    /// </summary>
    public static bool CanRetain(ContextDeltaRow? parent, InferencePayload payload) =>
        parent is { EntriesOffset: not null } &&
        parent.FormatKind == payload.Format.Kind &&
        parent.FormatVersion == payload.Format.Version &&
        parent.Depth + 1 < MaxDepth;

    public static (ContextDeltaRow Delta, IReadOnlyList<ContextDeltaEntryRow> Entries) Create(
        InferencePayload payload, ContextDeltaRow? parent, IReadOnlyList<(int Index, byte[] Hash)> parentHashes)
    {
        var bytes = payload.Content.ToArray();
        var delta = new ContextDeltaRow
        {
            Id = Guid.NewGuid(),
            FormatKind = payload.Format.Kind,
            FormatVersion = payload.Format.Version,
            Header = [],
            Length = bytes.Length,
            Sha256 = SHA256.HashData(bytes)
        };

        var split = ContextPayloadSplit.Split(bytes);
        if (split is null)
        {
            // A payload that is not a splittable JSON object is kept whole in Header, with no
            // entries and no parent link.
            delta.Header = bytes;
            return (delta, Array.Empty<ContextDeltaEntryRow>());
        }

        delta.Header = split.Header;
        delta.EntriesOffset = split.EntriesOffset;
        delta.EntryCount = split.Entries.Count;
        var hashes = split.Entries.Select(SHA256.HashData).ToArray();
        var kept = 0;
        if (CanRetain(parent, payload))
        {
            // The parent's hashes must be exactly its EntryCount rows, indexed 0, 1, 2 and so on
            // in order, or the delta is reported as damaged.
            RequireContiguous(parentHashes, parent!.EntryCount, parent.Id);
            // Counts the common leading run: parent hashes A,B,C against new hashes A,B,D,E gives
            // kept = 2.
            for (var maximum = Math.Min(parentHashes.Count, hashes.Length);
                 kept < maximum && parentHashes[kept].Hash.AsSpan().SequenceEqual(hashes[kept]);
                 kept++)
            {
            }
        }

        if (kept > 0)
        {
            delta.ParentDeltaId = parent!.Id;
            delta.Depth = parent.Depth + 1;
            delta.KeptEntries = kept;
        }

        // Only entries from index kept onward get rows, each under its absolute index; with four
        // entries and kept = 2, rows 2 and 3 are produced.
        return (delta, Enumerable.Range(kept, split.Entries.Count - kept).Select(index => new ContextDeltaEntryRow
        {
            DeltaId = delta.Id,
            Index = index,
            Hash = hashes[index],
            Data = split.Entries[index]
        }).ToArray());
    }

    public static InferencePayload Read(
        ContextDeltaRow delta, IReadOnlyList<(int Index, byte[] Payload)> entries)
    {
        byte[] content;
        if (delta.EntriesOffset is not { } splitOffset)
            content = delta.Header;
        else
        {
            RequireContiguous(entries, delta.EntryCount, delta.Id);
            if (splitOffset < 0 || splitOffset > delta.Header.Length) throw Damaged(delta.Id);
            ReadOnlySpan<byte> prefix = delta.Header;
            var prefixLength = splitOffset;
            var items = new List<byte[]>();
            items.AddRange(entries.Select(entry => entry.Payload));
            content = ContextPayloadSplit.Join(prefix, prefixLength, items);
        }
        // The hash check catches entries that join cleanly but belong to a different payload.
        if (content.Length != delta.Length || !SHA256.HashData(content).AsSpan().SequenceEqual(delta.Sha256))
            throw Damaged(delta.Id);
        return new(new(delta.FormatKind, delta.FormatVersion), content);
    }

    private static void RequireContiguous(
        IReadOnlyList<(int Index, byte[] Hash)> rows, int count, Guid id)
    {
        if (rows.Count != count)
            throw Damaged(id);
        for (var i = 0; i < rows.Count; i++)
            if (rows[i].Index != i) throw Damaged(id);
    }

    private static InvalidDataException Damaged(Guid id) =>
        new($"Context delta {id:D} is damaged.");
}
