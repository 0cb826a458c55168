/*
 * Gathers one owner's usage data into a single flat row set, and loads one session of kind 1.
 * UsageReadAsync resolves the owner through call.SessionsAsync, puts the owner row first, then
 * appends operation, receipt and summary rows whose OwnerId matches, each read without change
 * tracking.
 */
using System.Text.Json;
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    public async Task<SessionRowSet> UsageReadAsync(Call call, UsageReadArguments args)
    {
        var rows = new List<TranscriptRowDto>();
        var owner = (await call.SessionsAsync([args.OwnerId])
            .ConfigureAwait(false)).SingleOrDefault();
        // An unknown owner yields an empty set rather than an error, so callers must handle zero
        // rows.
        if (owner == null) return new SessionRowSet(rows);
        rows.Add(RowMap.Dto<SessionRowDto>(owner));

        rows.AddRange(RowMap.Dtos<UsageOperationRowDto>(await call.Set<UsageOperationRow>().AsNoTracking()
            .Where(row => row.OwnerId == owner.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)));

        rows.AddRange(RowMap.Dtos<UsageReceiptRowDto>(await call.Set<UsageReceiptRow>().AsNoTracking()
            .Where(row => row.OwnerId == owner.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)));

        rows.AddRange(RowMap.Dtos<UsageSummaryRowDto>(await call.Set<UsageSummaryRow>().AsNoTracking()
            .Where(row => row.OwnerId == owner.Id)
            .ToListAsync(call.Token).ConfigureAwait(false)));

        return new SessionRowSet(rows);
    }

    public async Task<SessionResult> SessionAsync(Call call, IdArguments args)
    {
        var row = await call.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == args.Id && row.Kind == 1, call.Token).ConfigureAwait(false);
        // StoredAsync gets a one-element list, so index 0 is its only result; no match wraps null.
        return new SessionResult(row == null ? null : (await StoredAsync(call, [row]).ConfigureAwait(false))[0]);
    }
}
