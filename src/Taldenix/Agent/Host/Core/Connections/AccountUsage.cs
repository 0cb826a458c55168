/*
 * Keeps the account quota state shown for one connection row and turns refresh events into
 * immutable AccountUsageView values. A refresh starts with Begin, which returns a generation
 * number. Publish, Fail and PersistenceFailed apply only when given the current generation, so a
 * result from an older attempt is ignored. Adopt and RestoreSnapshot seed the row from outside,
 * and Expire with NextExpiry marks a Ready reading Stale once a reported reset or expiry time has
 * passed.
 */
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using System.Linq;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Immutable account quota presentation state.</summary>
public sealed record AccountUsageView(
    string ConnectionId,
    string DisplayName,
    string ConfigurationVersion,
    long Generation,
    AccountUsageState State,
    LlmAccountUsageSnapshot? Snapshot,
    DateTimeOffset? LastAttempt,
    string? Diagnostic);

/// <summary>Mutable per-row reducer confined to the UI dispatcher.</summary>
internal sealed class AccountUsageObservation(string id, string name, string version)
{
    /// <summary>
    /// A new row starts at generation 0 in Loading, with no snapshot, attempt time or diagnostic.
    /// </summary>
    internal AccountUsageView Current { get; private set; } = new(
        id,
        name,
        version,
        0,
        AccountUsageState.Loading,
        null,
        null,
        null);

    internal void Adopt(AccountUsageView view)
    {
        // An adopted view never stays Updating: it becomes Loading if it has no snapshot, or Stale
        // with a refresh diagnostic if it has one.
        var normalized = view.State != AccountUsageState.Updating
            ? view
            : view with
            {
                State = view.Snapshot is null
                    ? AccountUsageState.Loading
                    : AccountUsageState.Stale,
                Diagnostic = view.Snapshot is null
                    ? null
                    : "Account quota could not be refreshed."
            };
        Current = normalized;
    }

    internal long Begin(DateTimeOffset now)
    {
        // Each attempt gets a fresh generation. For example, generation 3 becomes 4 and 4 is
        // returned, so a later Publish(3, …) returns false and changes nothing. The checked add
        // throws on overflow instead of wrapping.
        Current = Current with
        {
            Generation = checked(Current.Generation + 1),
            State = AccountUsageState.Updating,
            LastAttempt = now,
            Diagnostic = null
        };
        return Current.Generation;
    }

    /// <summary>
    /// Resetting Generation to 0 means no token from an earlier Begin can match, because Begin
    /// always returns at least 1.
    /// </summary>
    internal void RestoreSnapshot(LlmAccountUsageSnapshot snapshot)
        => Current = Current with
        {
            Snapshot = Freeze(snapshot),
            State = AccountUsageState.Stale,
            Generation = 0,
            LastAttempt = null,
            Diagnostic = "Last reported quota. Refresh to update it."
        };

    internal bool Publish(long generation, LlmAccountUsageSnapshot snapshot)
    {
        if (generation != Current.Generation)
            return false;
        // A reading with the same RetrievedAt as the held one counts as newer and replaces it. An
        // older reading keeps the held snapshot and leaves the row Stale.
        var newer = Current.Snapshot is null || snapshot.RetrievedAt >= Current.Snapshot.RetrievedAt;
        Current = Current with
        {
            State = newer ? AccountUsageState.Ready : AccountUsageState.Stale,
            Snapshot = newer ? Freeze(snapshot) : Current.Snapshot,
            Diagnostic = newer ? null : "No newer quota reading has been reported."
        };
        return true;
    }

    /// <summary>
    /// Keeps the newly published snapshot but downgrades the row to Stale.
    /// </summary>
    internal bool PersistenceFailed(long generation)
    {
        if (generation != Current.Generation)
            return false;
        Current = Current with
        {
            State = AccountUsageState.Stale,
            Diagnostic = "Quota refreshed, but could not confirm it was remembered."
        };
        return true;
    }

    /// <summary>Freezes collections whose containing records were copied before publication. Values escaping the UI dispatcher must not retain a mutable source list.</summary>
    static LlmAccountUsageSnapshot Freeze(LlmAccountUsageSnapshot snapshot)
        => snapshot with
        {
            Quotas = Array.AsReadOnly(snapshot.Quotas.ToArray()),
            Credits = Array.AsReadOnly(snapshot.Credits.ToArray()),
            Metrics = Array.AsReadOnly(snapshot.Metrics.ToArray())
        };

    /// <summary>
    /// An unsupported result drops any snapshot. Otherwise the old snapshot is kept, and the
    /// caller's diagnostic is used if one is given.
    /// </summary>
    internal bool Fail(long generation, bool unsupported, string? diagnostic)
    {
        if (generation != Current.Generation)
            return false;
        var state = unsupported
            ? AccountUsageState.Unsupported
            : Current.Snapshot is null ? AccountUsageState.Loading : AccountUsageState.Stale;
        Current = Current with
        {
            State = state,
            Snapshot = unsupported ? null : Current.Snapshot,
            Diagnostic = unsupported
                ? "This connection does not report account quota."
                : diagnostic ?? "Account quota could not be refreshed."
        };
        return true;
    }

    /// <summary>
    /// Only a Ready row can expire. A quota reset or credit expiry at exactly now counts as passed.
    /// </summary>
    internal bool Expire(DateTimeOffset now)
    {
        if (Current.State != AccountUsageState.Ready || Current.Snapshot is not { } snapshot)
            return false;
        var expired = snapshot.Quotas.Any(item => item.ResetsAt is { } reset && reset <= now)
                   || snapshot.Credits.Any(item => item.ExpiresAt is { } expiry && expiry <= now);
        if (!expired)
            return false;
        Current = Current with
        {
            State = AccountUsageState.Stale,
            Diagnostic = "The reported allowance reached its reset or expiry time. Refresh to update it."
        };
        return true;
    }

    /// <summary>
    /// Gives the earliest reset or expiry strictly after now. Min over nullable values skips nulls,
    /// so the result is null when no future time exists.
    /// </summary>
    internal DateTimeOffset? NextExpiry(DateTimeOffset now)
    {
        if (Current.Snapshot is not { } snapshot)
            return null;
        return snapshot.Quotas.Select(item => item.ResetsAt)
            .Concat(snapshot.Credits.Select(item => item.ExpiresAt))
            .Where(item => item is { } value && value > now)
            .Min();
    }
}
