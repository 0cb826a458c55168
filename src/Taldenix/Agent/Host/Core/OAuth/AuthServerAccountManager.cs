using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Taldenix.OAuthBroker.Client;
using Serilog;

namespace Taldenix.Agent.Host.Core.OAuth;

/// <summary>The linked-account list of the broker a workspace is attached to, kept as an
/// ordered immutable list a window can bind to without a request of its own.
///
/// The first listing is paged out to every row, and the broker is then asked for the
/// changes since the listing's cursor; only a failure starts the listing again.</summary>
public sealed class AuthServerAccountManager : IChangeNotifier, IAsyncDisposable
{
    /// <summary>How long to wait before retrying after a failure, and how long one
    /// request for changes may wait at the broker.</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private BrokerAccount broker;
    private readonly ChangeSignal changes;
    private readonly Lock gate = new();
    private readonly ILogger logger;
    private readonly Dictionary<string, AccountRow> rows = new(StringComparer.Ordinal);
    private CancellationTokenSource? feed;
    private Task feedTask = Task.CompletedTask;
    private int viewers;
    private AuthServerView view = AuthServerView.Empty;

    /// <summary>Creates a manager for <paramref name="broker" />, logging under the
    /// host's broker category.</summary>
    public AuthServerAccountManager(BrokerAccount broker, ILogger logger)
    {
        this.broker = broker;
        // The change signal logs under the unmodified logger, not the broker category.
        this.changes = new ChangeSignal(nameof(AuthServerAccountManager), logger);
        this.logger = logger.ForContext("SourceContext", "Taldenix.Agent.Host.Broker");
    }

    /// <summary>The current snapshot of the linked accounts.</summary>
    public AuthServerView View
    {
        get
        {
            using (this.gate.EnterScope())
            {
                return this.view;
            }
        }
    }

    /// <summary>Subscribes to view changes.</summary>
    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
        => this.changes.SubscribeAsync(callback, cancellationToken);

    /// <summary>Registers a window that is showing this broker's accounts, opening the
    /// listing the first time and leaving a live one to any window opened since.</summary>
    public void Open()
    {
        lock (this.gate)
        {
            this.viewers++;
            // Only the first viewer starts the loop; later windows share the running one.
            if (this.viewers > 1)
            {
                return;
            }
            this.feed = new CancellationTokenSource();
            CancellationToken token = this.feed.Token;
            // The token is captured inside the lock, and Task.Run gets none, so the loop always
            // starts and notices cancellation itself.
            this.feedTask = Task.Run(() => FollowAsync(token), CancellationToken.None);
        }
    }

    /// <summary>Releases a window, cancelling the listing once the last one lets go.</summary>
    public async Task CloseAsync()
    {
        CancellationTokenSource? stopping;
        Task running;
        lock (this.gate)
        {
            // A close with no matching open is ignored, so the count never goes below zero.
            if (this.viewers == 0)
            {
                return;
            }
            this.viewers--;
            if (this.viewers > 0)
            {
                return;
            }
            stopping = this.feed;
            this.feed = null;
            running = this.feedTask;
        }
        // Cancelling is not finishing: the loop is awaited before its token source is
        // disposed, so it is never left holding a disposed token.
        if (stopping is not null)
        {
            await stopping.CancelAsync().ConfigureAwait(false);
        }
        try
        {
            await running.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The cancellation just requested.
        }
        stopping?.Dispose();
        // The view is cleared only after the loop has finished, so a late merge cannot fill it
        // again; a loop started by a window opened meanwhile keeps its rows.
        lock (this.gate)
        {
            if (this.feed is not null)
            {
                return;
            }
            this.rows.Clear();
            this.view = AuthServerView.Empty;
        }
        this.changes.Send();
    }

    /// <summary>Approves or denies one pending link or locks a linked account. The
    /// broker judges authority; this names no role itself. The revision an account
    /// was read at is sent back, so a decision taken on a stale listing is refused
    /// and leaves the account exactly as the broker last decided it.</summary>
    public async Task<string> ActAsync(string accountId, AuthServerAction action, long expectedRevision, CancellationToken cancellationToken = default)
    {
        // The account is marked busy before any request, and the finally block unmarks it whether
        // the action succeeds, fails or is cancelled.
        this.SetBusy(accountId, running: true);
        try
        {
            (BrokerClient client, string session) = await this.broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
            AccountRow row = action switch
            {
                AuthServerAction.Approve => await client.ApproveAsync(session, accountId, expectedRevision, cancellationToken).ConfigureAwait(false),
                AuthServerAction.Deny => await client.DenyAsync(session, accountId, expectedRevision, cancellationToken).ConfigureAwait(false),
                _ => await client.DisableAsync(session, accountId, expectedRevision, cancellationToken).ConfigureAwait(false),
            };
            this.Merge([row], null);
            return row.AccountId;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            this.SetError(Describe(error));
            throw;
        }
        finally
        {
            this.SetBusy(accountId, running: false);
        }
    }

    /// <summary>Releases the subscribers and the listing.</summary>
    public async ValueTask DisposeAsync()
    {
        using (this.gate.EnterScope())
        {
            // Clamping to one lets the single decrement in CloseAsync reach zero and stop the
            // listing however many windows are still open; with no viewers it stays zero and
            // CloseAsync returns at once.
            this.viewers = Math.Min(this.viewers, 1);
        }
        await this.CloseAsync().ConfigureAwait(false);
        await this.changes.CloseAsync().ConfigureAwait(false);
    }

    /// <summary>Drives the listing until cancelled: the account list of a host with no
    /// broker simply remains empty, and a failure is retried after a delay.</summary>
    private async Task FollowAsync(CancellationToken cancellationToken)
    {
        string? cursor = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            Task? wait = null;
            try
            {
                Uri? url = await this.broker.GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
                if (url is null)
                {
                    lock (this.gate)
                    {
                        this.view = AuthServerView.Empty;
                    }
                    this.changes.Send();
                    // With no broker URL the loop waits only for cancellation, leaving the empty
                    // view in place.
                    wait = Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
                    await wait.ConfigureAwait(false);
                    continue;
                }
                // A null cursor means no listing is held yet, or the last attempt failed, so the
                // full snapshot is read before any changes are asked for.
                cursor ??= await this.LoadSnapshotAsync(url, cancellationToken).ConfigureAwait(false);
                // RetryDelay doubles as the long-poll wait, so an idle broker answers with no rows
                // and a new cursor about every five seconds.
                (BrokerClient client, string session) = await this.broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
                AccountChanges changes = await client.GetAccountChangesAsync(session, cursor, RetryDelay, cancellationToken).ConfigureAwait(false);
                this.Merge(changes.Accounts, url);
                cursor = changes.NextCursor;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error)
            {
                this.logger.Error(error, "Failed to load linked accounts from the broker. (Error: {Error})", error.Message);
                this.SetError(Describe(error));
                // Dropping the cursor makes the next pass read the whole list again instead of
                // resuming changes from a point that may no longer be valid.
                cursor = null;
                wait = Task.Delay(RetryDelay, cancellationToken);
            }
            try
            {
                if (wait is not null)
                {
                    await wait.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>Reads every account the broker holds and returns the cursor that begins
    /// the live list where the snapshot ended.</summary>
    private async Task<string> LoadSnapshotAsync(Uri url, CancellationToken cancellationToken)
    {
        lock (this.gate)
        {
            // Loading is shown and any earlier error cleared before the first request goes out.
            this.view = this.view with { Loading = true, Error = null };
        }
        this.changes.Send();

        (BrokerClient client, string session) = await this.broker.GetSessionAsync(cancellationToken).ConfigureAwait(false);
        List<AccountRow> loaded = [];
        AccountPage page = await client.GetAccountsAsync(session, cancellationToken: cancellationToken).ConfigureAwait(false);
        loaded.AddRange(page.Accounts);
        while (page.NextPage is { } next)
        {
            // Later pages name the first page's snapshot id, so every page comes from the same
            // listing.
            page = await client.GetAccountsAsync(session, snapshotId: page.SnapshotId, page: next, cancellationToken: cancellationToken).ConfigureAwait(false);
            loaded.AddRange(page.Accounts);
        }

        lock (this.gate)
        {
            // The map is emptied before refilling, so accounts removed since the last listing drop
            // out.
            this.rows.Clear();
            foreach (AccountRow account in loaded)
            {
                this.rows[account.AccountId] = account;
            }
            this.view = this.view with { Broker = url, Accounts = this.Sorted(), Loading = false, Error = null };
        }
        this.changes.Send();

        // The cursor comes from the last page, where the snapshot ended, so changes resume from
        // there.
        return page.ChangeCursor;
    }

    /// <summary>Folds changed rows into the list, keeping the copy already seen when a
    /// change is older than what the listing already held.</summary>
    private void Merge(IReadOnlyList<AccountRow> incoming, Uri? url)
    {
        lock (this.gate)
        {
            foreach (AccountRow row in incoming)
            {
                // A row is taken when it is new or its revision is strictly higher; an equal or
                // lower revision keeps the copy already held, so a late or repeated change cannot
                // undo a newer one.
                if (!this.rows.TryGetValue(row.AccountId, out AccountRow? existing) || existing.Revision < row.Revision)
                {
                    this.rows[row.AccountId] = row;
                }
            }
            // ActAsync passes no URL, so the broker already shown is kept.
            this.view = this.view with { Broker = url ?? this.view.Broker, Accounts = this.Sorted(), Error = null };
        }
        this.changes.Send();
    }

    private ImmutableArray<AccountRow> Sorted()
        => ImmutableCollectionsMarshal.AsImmutableArray(this.rows.Values.OrderBy(row => row.CreatedAt).ThenBy(row => row.AccountId, StringComparer.Ordinal).ToArray());

    private void Clear(string? error = null)
    {
        lock (this.gate)
        {
            this.rows.Clear();
            this.view = AuthServerView.Empty with { Error = error };
        }
        this.changes.Send();
    }

    private void SetError(string error)
    {
        lock (this.gate)
        {
            this.view = this.view with { Error = error };
        }
        this.changes.Send();
    }

    private void SetBusy(string accountId, bool running)
    {
        lock (this.gate)
        {
            this.view = this.view with { Busy = running ? this.view.Busy.Add(accountId) : this.view.Busy.Remove(accountId) };
        }
        this.changes.Send();
    }

    /// <summary>The text for an operation that did not complete.</summary>
    private static string Describe(Exception error) => error switch
    {
        BrokerSignInRequiredException => error.Message,
        BrokerException { Error: "forbidden" } => "You are no longer an administrator of this broker.",
        BrokerException broker => "The broker refused the action (" + broker.Error + ").",
        _ => error.Message,
    };
}
