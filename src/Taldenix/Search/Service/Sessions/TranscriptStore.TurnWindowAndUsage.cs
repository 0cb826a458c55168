namespace Taldenix.Search.Service.Sessions;

using Taldenix.Search.Contracts.Sessions;
using Taldenix.Search.Service.Storage;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Verbs that read the conversation tree (turn window) and the usage summary.
/// </summary>
internal sealed partial class TranscriptStore
{
    /// <summary>Up to <paramref name="args"/>.Limit nodes on the head path before the anchor turn.</summary>
    public async Task<TurnWindow> TurnWindowAsync( TurnWindowArguments args, Call call )
    {
        HistoryNodeRow? anchor = await call.Set<HistoryNodeRow>( ).AsNoTracking( ).SingleOrDefaultAsync( row => row.Id == args.BeforeTurnId, call.Token ).ConfigureAwait( false );
        PathHead head = await HeadAsync( call, args.OwnerId ).ConfigureAwait( false );

        // Both an unknown turn and a turn that exists but lies off this owner's head path throw
        // the same not-found, so a caller cannot tell a missing turn from another conversation's
        // turn.
        if ( anchor is null || await OnPathAsync( call, head, anchor ).ConfigureAwait( false ) == false ) {
            throw Fail.NotFound( "The turn is not in this conversation's history." );
        }

        // The walk starts at the anchor's parent, so the anchor itself is never in the window; a
        // root anchor yields an empty list without querying.
        List<HistoryNodeRow> nodes = anchor.ParentId is Guid parent
                                         ? await WalkAsync( call, head, parent, args.Limit, 0 ).ConfigureAwait( false )
                                         : [];

        return await WindowAsync( call, args.OwnerId, nodes, head ).ConfigureAwait( false );
    }

    /// <summary>One owner's usage summary; null when the owner has none.</summary>
    public async Task<UsageResult> UsageAsync( OwnerArguments args, Call call )
    {
        // An owner that exists but has no summary row returns a null summary; only an unknown
        // owner throws.
        if ( await call.Sessions.AnyAsync( row => row.Id == args.OwnerId, call.Token ).ConfigureAwait( false ) == false ) {
            throw Fail.NotFound( "The usage owner does not exist." );
        }

        var summary = await call.Set<UsageSummaryRow>( ).AsNoTracking( ).SingleOrDefaultAsync( row => row.OwnerId == args.OwnerId, call.Token ).ConfigureAwait( false );

        return new UsageResult( summary is null ? null : RowMap.Dto<UsageSummaryRowDto>( summary ) );
    }
}
