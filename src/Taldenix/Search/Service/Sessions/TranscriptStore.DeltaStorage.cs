/*
 * Persists one context split as a delta row plus its entry rows, reusing the parent delta outright
 * when the split matches it exactly. When the parent has entries in the same format, the longest
 * run of leading entry hashes shared with the parent's chain is kept by reference, so only the
 * differing tail entries are written. Rows are added to the call's context and committed together
 * by one SaveAsync.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Taldenix.Inference.Common;
using Taldenix.Search.Contracts;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Search;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Processing;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

/// <summary>Durable session root state, content-addressed context deltas, branches, and revisioned edits.</summary>
internal sealed partial class TranscriptStore
{
    /// <summary>Handles one operation request body for a connection and returns the encoded reply.</summary>
    private delegate Task<byte[]> Handler(TranscriptStore store, string operation, Guid connectionId, ReadOnlyMemory<byte> body, CancellationToken token);

    /// <summary>Writes a new content-addressed delta with its parent ancestry relationship.</summary>
    internal async Task<Guid> StoreDeltaAsync(Call call, ContextSplitDto split, Guid? parentDeltaId)
    {
        ContextDeltaRow? parent = null;
        if (parentDeltaId is { } parentId)
        {
            // A given parent id must exist; otherwise the call fails as NotFound before anything
            // is written.
            parent = await call.Set<ContextDeltaRow>().AsNoTracking().SingleOrDefaultAsync(row => row.Id == parentId, call.Token).ConfigureAwait(false)
                ?? throw Fail.NotFound($"Context delta {parentId:D} does not exist.");
        }
        ContextDeltaRow? existing = parent;
        // Same length, format and SHA-256 as the parent means the content is unchanged, so the
        // parent's id is returned and no row is added.
        if (existing is not null && existing.Length == split.Length && existing.FormatKind == split.FormatKind
            && existing.FormatVersion == split.FormatVersion && existing.Sha256.AsSpan().SequenceEqual(split.Sha256.AsSpan()))
        {
            return existing.Id;
        }

        // EntryCount is zero when the split has no entries section, whatever Entries holds.
        var row = new ContextDeltaRow
        {
            Id = Guid.NewGuid(), FormatKind = split.FormatKind, FormatVersion = split.FormatVersion,
            Header = split.Header, EntriesOffset = split.EntriesOffset,
            EntryCount = split.EntriesOffset is null ? 0 : split.Entries.Length, Length = split.Length, Sha256 = split.Sha256,
        };
        var keptEntries = 0;
        // Sharing needs entry sections on both sides, a matching format, and a resulting depth
        // under 256, which bounds how long a chain can grow.
        if (split.EntriesOffset is not null && parent?.EntriesOffset is { } parentOffset
            && parent.FormatKind == split.FormatKind && parent.FormatVersion == split.FormatVersion
            && parent.Depth + 1 < 256)
        {
            var chain = await ReadChainAsync(call, parent.Id, ChainHashQuery).ConfigureAwait(false);
            RequireContiguous(chain, parent.EntryCount, parent.Id);
            // Counts the common prefix of chain hashes and new hashes: a chain of A,B,C against
            // A,B,D,E keeps 2.
            var sharedHashes = Math.Min(chain.Count, split.EntryHashes.Length);
            while (keptEntries < sharedHashes && chain[keptEntries].Item2.AsSpan().SequenceEqual(split.EntryHashes[keptEntries]))
                keptEntries++;
        }
        // With no shared entry the delta stands alone, without a parent link, even when a parent
        // id was given.
        if (keptEntries > 0)
        {
            row.ParentDeltaId = parent!.Id;
            row.Depth = parent.Depth + 1;
            row.KeptEntries = keptEntries;
        }
        call.Set<ContextDeltaRow>().Add(row);
        if (split.EntriesOffset is not null)
        {
            // Only entries from keptEntries onward are stored, under their absolute index, since
            // the earlier ones come from the chain.
            for (var index = keptEntries; index < split.Entries.Length; index++)
            {
                call.Set<ContextDeltaEntryRow>().Add(new ContextDeltaEntryRow
                {
                    DeltaId = row.Id, Index = index, Hash = split.EntryHashes[index], Data = split.Entries[index],
                });
            }
        }

        // The delta row and its new entries are saved together in this one call.
        await call.SaveAsync().ConfigureAwait(false);
        return row.Id;
    }
}
