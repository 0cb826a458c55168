/*
 * Loads one session row by id, and locks it with SELECT ... FOR UPDATE when the call is writing.
 */
using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

namespace Taldenix.Search.Service.Sessions;

internal sealed partial class TranscriptStore
{
    private sealed record GrantSource(Guid Id, string? SourcePath, string? SnapshotPath);
    internal sealed record PathHead(Guid Id, int Position, int Floor);
    internal sealed partial class Call
    {
        public async Task<SessionRow> LockSessionAsync(Guid id, string missing)
        {
            // The raw query matches both the id and the encoded account key. FOR UPDATE holds the
            // row lock until the surrounding transaction ends.
            IQueryable<SessionRow> query = Writing
                ? Data.Set<SessionRow>().FromSqlRaw("SELECT * FROM sessions WHERE id = {0} AND accountkey = {1} FOR UPDATE", id, PostgreSqlStoreValues.Encode(Account))
                : Sessions.Where(row => row.Id == id);
            // A missing row becomes Fail.NotFound with the caller's missing text. More than one
            // match makes SingleOrDefaultAsync throw.
            return await query.SingleOrDefaultAsync(Token).ConfigureAwait(false) ?? throw Fail.NotFound(missing);
        }
    }
    private sealed record ExportPageRows(IReadOnlyList<TranscriptRowDto> Rows);
}
