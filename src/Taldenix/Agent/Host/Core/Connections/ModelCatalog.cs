using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Agent.Host.Inference.Contracts;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Connect.LLM;
using Serilog;

namespace Taldenix.Agent.Host.Core.Connections;

// Lists the models each saved connection offers and keeps the last list per connection,
// keyed by connection id and matched to the settings version it was listed under, so two
// connections on the same provider are listed independently.
//
// Two layers. ListAsync answers from the kept list and lists a connection only when nothing
// is kept for its current settings or a partial list is due again; ReadAsync never waits,
// it starts such a listing and answers with what is kept. The connection editor asks the
// provider afresh (RefreshConnectionAsync).
public sealed class ModelCatalog : IModelCatalog, IModelListings, IChangeNotifier, IDisposable
{
    // How soon a connection may be refreshed again under unchanged settings, how soon a
    // failed sign-in check is asked again, and how long a partial list is kept before it is
    // listed again.
    public static readonly TimeSpan MinimumRefreshSpacing = TimeSpan.FromMinutes(1);
    // The bound on any single request to a provider.
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
    // What a connection shows when its listing failed, followed by the provider's code and
    // message.
    private const string CouldNotList = "Couldn't list models";
    private const string ListedNone = "The provider listed no models.";

    // The reason behind each connection's shown problem. Its logging is throttled per cause,
    // not per refresh: a cause is logged once, and a different one is logged at once.
    private readonly ConcurrentDictionary<string, ListingProblem> listingProblems = new(StringComparer.Ordinal);
    // The last list per connection, the settings version it was listed under, and when a
    // partial list is due to be listed again.
    private readonly ConcurrentDictionary<string, (string Version,
        IReadOnlyList<ModelChoice> Choices, DateTimeOffset? RetryAt)> listedChoices = new(StringComparer.Ordinal);
    // The sign-in check per connection, matched to the settings version it checked.
    private readonly Dictionary<string, SignInCheck> signIns = new(StringComparer.Ordinal);

    // The listing in flight per connection; every reader shares it rather than issuing another.
    private readonly Dictionary<string, (string Version, Task<(IReadOnlyList<ModelChoice> Choices, TimeSpan Elapsed)> Task)> listings = new(StringComparer.Ordinal);
    private readonly ChangeSignal changes = new(nameof(ModelCatalog));
    // The last capability lookup failure per connection, logged once per cause.
    private readonly ConcurrentDictionary<string, string> capabilityProblems = new(StringComparer.Ordinal);

    public ModelCatalog(ConnectionService connections, ILlmRuntime runtime, ILogger? log = null, TimeProvider? timeProvider = null)
    {
        logger = log;
        this.connections = connections;
        this.runtime = runtime;
        time = timeProvider ?? TimeProvider.System;
    }

    // A process with no logger of its own logs to the global one.
    private ILogger Log => logger ?? Serilog.Log.Logger;

    public ValueTask<IAsyncDisposable> SubscribeChangesAsync(
        Func<CancellationToken, ValueTask> callback,
        CancellationToken cancellationToken = default)
        => changes.SubscribeAsync(callback, cancellationToken);

    public async Task<IReadOnlyList<ModelConnection>> ListConnectionsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new List<ModelConnection>();
        foreach (var connection in await RoutesAsync(cancellationToken).ConfigureAwait(false))
        {
            Task<bool>? check;
            lock (refreshGuard) check = signIns.TryGetValue(connection.Id, out var checked_)
                                        && checked_.Version == connection.Version ? checked_.Check : null;
            // Null while the check is still running or faulted, so the connection reads as unknown
            // rather than signed out.
            var signedIn = check is { IsCompletedSuccessfully: true } ? check.Result : (bool?)null;
            // A faulted sign-in check wins; a listing problem is shown only for a connection
            // that is signed in.
            var problem = check is { IsFaulted: true } ? "Authentication status is unavailable." : null;
            problem ??= signedIn == true && listingProblems.TryGetValue(connection.Id, out var refused)
                ? refused.Text : null;
            result.Add(new ModelConnection(connection.Id, connection.ProviderId, connection.DisplayName, signedIn, problem));
        }
        cancellationToken.ThrowIfCancellationRequested();
        return result.AsReadOnly();
    }

    // The sign-in check of every saved connection, overlapped. Best-effort: a failed check
    // is not a reason for this pass to fault.
    public async Task CheckSignInsAsync(CancellationToken cancellationToken = default)
    {
        await Task.WhenAll((await RoutesAsync(cancellationToken).ConfigureAwait(false))
                .Select(async connection =>
                {
                    Task check = SignInAsync(connection, cancellationToken);
                    await check.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
    }

    // Every listed model, asking every connection concurrently: the kept list first, listed
    // again when nothing is kept for the connection's current settings or a partial list is due.
    public async Task<IReadOnlyList<ModelChoice>> ListAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var started = Stopwatch.GetTimestamp();
        var routes = (await RoutesAsync(cancellationToken).ConfigureAwait(false)).ToArray();
        // Each caller's token bounds only its own wait; a cancelled wait leaves the listings
        // running and keeping their results.
        var listings = await Task.WhenAll(routes.Select(item => ListingAsync(item).WaitAsync(cancellationToken)))
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // One line for the pass a picker observes: how many connections, how many models,
        // and how long the whole read took, with the slowest connection named. Elapsed per
        // connection is the listing read it waited for, and zero for what the cache served.
        var slowest = listings.Length == 0 ? -1 : Array.IndexOf(listings, listings.MaxBy(item => item.Elapsed));
        Log.Information("Listed {ModelCount} models of {ConnectionCount} connections in {ElapsedMs} ms; slowest {ConnectionId} {SlowestMs} ms",
            listings.Sum(item => item.Choices.Count), routes.Length,
            (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            slowest < 0 ? null : routes[slowest].Id,
            slowest < 0 ? 0L : (long)listings[slowest].Elapsed.TotalMilliseconds);
        return listings.SelectMany(item => item.Choices).ToList().AsReadOnly();
    }

    // What is kept per connection, without waiting on any provider: a listing is started
    // behind the read where one is due, and a connection with nothing kept for its current
    // settings reads as not listed.
    public async Task<IReadOnlyList<ConnectionModels>> ReadAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<ConnectionModels>();
        foreach (var connection in await RoutesAsync(cancellationToken).ConfigureAwait(false))
        {
            // Starts or joins a listing without awaiting it; its completion signals a change, and
            // the kept list stays as read until then.
            _ = ListingAsync(connection);
            result.Add(listedChoices.TryGetValue(connection.Id, out var listed) && listed.Version == connection.Version
                ? new ConnectionModels(connection.Id, true, listed.Choices)
                : new ConnectionModels(connection.Id, false, Array.Empty<ModelChoice>()));
        }
        cancellationToken.ThrowIfCancellationRequested();
        return result.AsReadOnly();
    }

    // The kept list when it matches the connection's settings and is not due again;
    // otherwise the listing in flight, or a new one. A finished listing signals a change.
    private Task<(IReadOnlyList<ModelChoice> Choices, TimeSpan Elapsed)> ListingAsync(StoredConnection connection)
    {
        lock (refreshGuard)
        {
            // A listing still running under the same settings is shared; a finished one, or one
            // under older settings, falls through.
            if (listings.TryGetValue(connection.Id, out var running)
                && running.Version == connection.Version && !running.Task.IsCompleted)
            {
                return running.Task;
            }
            // A kept list is served only under the same settings version; a partial list is served
            // until RetryAt, then listed again, and a full one (null RetryAt) is served until the
            // settings change.
            if (listedChoices.TryGetValue(connection.Id, out var listed) && listed.Version == connection.Version
                && (listed.RetryAt is not { } retryAt || time.GetUtcNow() < retryAt))
            {
                return Task.FromResult<(IReadOnlyList<ModelChoice> Choices, TimeSpan Elapsed)>((listed.Choices, TimeSpan.Zero));
            }

            // The listing runs under the catalog's lifetime, not the caller's token, so a reader
            // that gives up leaves the shared listing running for the others.
            var token = lifetime.Token;
            var task = Task.Run(() => ListConnectionAsync(connection, token), token);
            listings[connection.Id] = (connection.Version, task);
            // The continuation reads the fault so an unobserved exception is not raised later, and
            // signals even when the listing failed, so pickers redraw with the problem.
            _ = task.ContinueWith(done =>
            {
                _ = done.Exception;
                if (!lifetime.IsCancellationRequested) changes.Send();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return task;
        }
    }

    // Lists one connection's models and keeps the list. A connection that is not signed in
    // keeps an empty list; a failed listing or capability lookup keeps what was found and
    // marks the list due again after the spacing.
    private async Task<(IReadOnlyList<ModelChoice> Choices, TimeSpan Elapsed)> ListConnectionAsync(
        StoredConnection connection,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        var complete = true;
        IReadOnlyList<LlmModel> models;
        try
        {
            if (!await SignInAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                NotSignedIn(connection);
                // Kept with no retry time, so the empty list stands until the settings change or a
                // refresh runs.
                listedChoices[connection.Id] = (connection.Version, Array.Empty<ModelChoice>(), null);
                return (Array.Empty<ModelChoice>(), Stopwatch.GetElapsedTime(started));
            }
            models = await AnswerAsync(
                token => runtime.ListModelsAsync(connection.Id, token),
                cancellationToken).ConfigureAwait(false);
            Listed(connection, models.Count);
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            ListingFailed(connection, e);
            models = Array.Empty<LlmModel>();
            complete = false;
        }

        var choices = await Task.WhenAll(models.Select(async model =>
        {
            var capabilities = model.Capabilities;
            if (capabilities is null)
            {
                try
                {
                    capabilities = await runtime.GetModelCapabilitiesAsync(connection.Id, model.Id, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                {
                    // Set from concurrent lookups; any writer only ever sets false, so the race
                    // cannot lose a failure.
                    complete = false;
                    CapabilityLookupFailed(connection, model.Id, e);
                }
            }
            return new ModelChoice(connection.Id, connection.ProviderId, model.Id, model.DisplayName,
                capabilities is null ? null : InferenceMirror.ToSdk(capabilities), model.MaxContextTokens, model.MaxOutputTokens)
            {
                Availability = InferenceMirror.ToSdk(model.Availability),
                AvailabilityReason = model.AvailabilityReason,
                AvailabilityCheckedAt = model.AvailabilityCheckedAt,
                OwnedBy = model.OwnedBy,
            };
        })).ConfigureAwait(false);

        // A complete pass forgets the last capability cause, so the same failure recurring later
        // is logged again.
        if (complete) capabilityProblems.TryRemove(connection.Id, out _);
        // A partial list is kept with a retry time one spacing ahead, so the next read after that
        // lists it again.
        listedChoices[connection.Id] = (connection.Version, choices, complete ? default(DateTimeOffset?) : Retry());
        return (choices, Stopwatch.GetElapsedTime(started));
    }

    // Refreshes every saved connection's list from its provider.
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await Task.WhenAll((await RoutesAsync(cancellationToken).ConfigureAwait(false))
                .Select(connection => RefreshAsync(connection, cancellationToken)))
            .ConfigureAwait(false);
    }

    // Refreshes one connection's list from its provider, one refresh in flight per
    // connection. A connection no longer saved has what was kept for it dropped.
    public async Task RefreshConnectionAsync(string connectionId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        var connection = (await RoutesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(item => item.Id == connectionId);
        if (connection is null)
        {
            // Nothing is saved under this id any more (the connection was deleted or renamed
            // while the editor was open on it).
            lock (refreshGuard)
            {
                // The refresh entry is dropped only when none is still running, so a running
                // refresh keeps its state until it finishes.
                if (refreshes.TryGetValue(connectionId, out var active)
                    && (active.Pending is not { IsCompleted: false }))
                { refreshes.Remove(connectionId); }
                listings.Remove(connectionId);
                // Having no sign-in check is taken as nothing kept for this id, and the method
                // returns without signalling.
                if (!signIns.Remove(connectionId)) return;
            }
            changes.Send();
            listingProblems.TryRemove(connectionId, out _);
            listedChoices.TryRemove(connectionId, out _);
            capabilityProblems.TryRemove(connectionId, out _);
            return;
        }

        await RefreshAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    // When this connection's last refresh began, if one ever began.
    public DateTimeOffset? LastRefreshed(string connectionId)
    {
        using var locked = refreshGuard.EnterScope();
        return refreshes.TryGetValue(connectionId, out var entry) && entry.Version is not null
            ? entry.StartedAt : null;
    }

    private readonly TimeProvider time;
    private ILogger? logger;
    private readonly ConnectionService connections;
    private readonly ILlmRuntime runtime;
    // Guards refreshes, listings and sign-in checks; nothing holds it while a provider is asked.
    private readonly Lock refreshGuard = new();
    private readonly Dictionary<string, RefreshState> refreshes = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource lifetime = new();

    // Joins a refresh running under the same settings, and skips one that began under them
    // within the spacing. A refresh under new settings waits for the running one first.
    private Task RefreshAsync(
        StoredConnection connection,
        CancellationToken cancellationToken)
    {
        Task running;
        Task task;
        lock (refreshGuard)
        {
            // Checked under the guard so no refresh starts after Dispose has cancelled.
            ObjectDisposedException.ThrowIf(lifetime.IsCancellationRequested, this);
            var now = time.GetUtcNow();
            if (!refreshes.TryGetValue(connection.Id, out var state))
            {
                refreshes[connection.Id] = state = new RefreshState();
            }
            var pending = state.Pending;
            running = pending is { IsCompleted: false } ? pending : null;
            // A refresh already running under the same settings is joined rather than repeated;
            // the caller's token only bounds its own wait, never the shared work.
            if (state.Version == connection.Version && running is not null) return running.WaitAsync(cancellationToken);
            // A completed refresh under unchanged settings within the spacing is skipped: two
            // refreshes a few seconds apart ask the provider once.
            if (state.Version == connection.Version
                && now - state.StartedAt < MinimumRefreshSpacing)
            {
                return Task.CompletedTask;
            }

            state.Version = connection.Version;
            state.StartedAt = now;
            task = state.Pending = Task.Run(async () =>
            {
                // A refresh under new settings waits for the previous one, ignoring its failure,
                // so two fetches for one connection never overlap.
                if (running is not null)
                {
                    await running.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
                await FetchAsync(connection, lifetime.Token).ConfigureAwait(false);
            }, CancellationToken.None);
        }
        return task.WaitAsync(cancellationToken);
    }

    // Asks the provider afresh for one connection's models and marks the kept list due, so
    // the next read lists it again. Failures are logged and kept as the connection's
    // problem, not rethrown.
    private async Task FetchAsync(StoredConnection connection, CancellationToken cancellationToken)
    {
        try
        {
            if (!await SignInAsync(connection, cancellationToken).ConfigureAwait(false))
            {
                NotSignedIn(connection);
                return;
            }
            var models = await AnswerAsync(
                token => runtime.RefreshModelsAsync(connection.Id, token),
                cancellationToken).ConfigureAwait(false);
            // Marking the kept list due with MinValue makes the next ListAsync or ReadAsync list
            // again, since every time is past it; a connection with nothing kept has nothing to
            // mark.
            if (listedChoices.TryGetValue(connection.Id, out var listed))
                listedChoices[connection.Id] = (listed.Version, listed.Choices, DateTimeOffset.MinValue);
            Listed(connection, models.Count);
            Log.Debug("Model list refreshed for {ConnectionId} ({ProviderId}): {ModelCount} models", connection.Id, connection.ProviderId, models.Count);
        }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested)
        {
            ListingFailed(connection, e);
        }
        catch (OperationCanceledException)
        {
            // The process is shutting down; that is not a failure to report.
        }
    }

    // The sign-in check, asked once per connection and settings version and shared by every
    // caller. A failed check is asked again once the spacing has passed. A check's
    // completion signals a change.
    internal Task<bool> SignInAsync(StoredConnection connection, CancellationToken cancellationToken)
    {
        Task<bool> check;
        lock (refreshGuard)
        {
            // A check is asked anew when none is kept, the settings changed, or it faulted at
            // least the spacing ago; a check that answered false is kept until the settings
            // change.
            if (!signIns.TryGetValue(connection.Id, out var existing) || existing.Version != connection.Version
                || existing.Check.IsFaulted && time.GetUtcNow() - existing.StartedAt >= MinimumRefreshSpacing)
            {
                signIns[connection.Id] = existing = new SignInCheck(connection.Version,
                    time.GetUtcNow(), Task.Run(() => CheckSignInAsync(connection), CancellationToken.None));
                // Completion is signalled whatever the outcome, so ListConnectionsAsync callers
                // see the sign-in state or its problem appear.
                _ = existing.Check.ContinueWith(_ => { if (!lifetime.IsCancellationRequested) changes.Send(); },
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            check = existing.Check;
        }
        // The shared check is never cancelled by one caller; only this caller's wait is.
        return check.WaitAsync(cancellationToken);
    }

    // A fault propagates, so the shared check faults alike for every caller; a discovery
    // failure is logged first.
    private async Task<bool> CheckSignInAsync(StoredConnection connection)
    {
        try
        {
            return await AnswerAsync(
                token => runtime.IsAuthenticatedAsync(connection.Id, token),
                lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (DiscoveryFailure(e, lifetime.Token))
        {
            Log.Debug("Connection authentication discovery unavailable for {ConnectionId} {Shape}",
                connection.Id, ExceptionLogText.Shape(e));
            throw;
        }
    }

    // One request bounded by ResponseTimeout; its expiry is reported as a timeout rather
    // than as a cancellation.
    private async Task<T> AnswerAsync<T>(
        Func<CancellationToken, Task<T>> request,
        CancellationToken cancellationToken)
    {
        using var deadline = new CancellationTokenSource(ResponseTimeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        // WaitAsync stops the wait at the deadline even if the request ignores its token.
        try { return await request(linked.Token).WaitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException(string.Create(CultureInfo.InvariantCulture,
                $"The provider did not answer within {ResponseTimeout.TotalSeconds} seconds."));
        }
    }

    public void Dispose()
    {
        // Cancelled under the guard, so no refresh starts after it; every reader observes the
        // cancellation on its own awaits rather than being waited for here.
        using (refreshGuard.EnterScope())
        {
            // A second Dispose returns; the token source is never disposed, so late continuations
            // can still read it.
            if (lifetime.IsCancellationRequested) return;
            lifetime.Cancel();
        }
    }

    private sealed class RefreshState
    {
        public string? Version;
        public DateTimeOffset StartedAt;
        public Task? Pending;
    }

    private sealed record ListingProblem(string Text, string Cause);

    private sealed record SignInCheck(string Version, DateTimeOffset StartedAt, Task<bool> Check);

    private void NotSignedIn(StoredConnection connection)
    {
        if (Record(connection.Id, new ListingProblem("Not signed in.", "unauthenticated")))
            {
                Log.Warning("Model listing skipped for {ConnectionId} ({ProviderId}): the connection is not signed in",
                    connection.Id, connection.ProviderId);
            }
    }

    // A non-empty list clears the connection's problem; an empty one is recorded as one.
    private void Listed(StoredConnection connection, int count)
    {
        if (count > 0)
        {
            listingProblems.TryRemove(connection.Id, out _);
            return;
        }
        if (Record(connection.Id, new ListingProblem(ListedNone, "empty")))
        {
            Log.Warning("Model listing for {ConnectionId} ({ProviderId}) returned no models",
                connection.Id, connection.ProviderId);
        }
    }

    // When a partial list is due to be listed again.
    private DateTimeOffset Retry() => time.GetUtcNow() + MinimumRefreshSpacing;

    private void CapabilityLookupFailed(StoredConnection connection, string modelId, Exception error)
    {
        // The cause is the exception's type, so repeated failures of one type log once per
        // connection.
        var cause = error.GetType().FullName;
        var previous = default(string);
        capabilityProblems.AddOrUpdate(connection.Id, cause, (_, existing) =>
        {
            previous = existing;
            return cause;
        });
        // A first failure has no previous, so it is always logged.
        if (previous != cause)
            Log.Warning("Model capability lookup failed for {ConnectionId} ({ProviderId}) model {ModelId}: {Shape}",
                connection.Id, connection.ProviderId, modelId, ExceptionLogText.Shape(error));
    }

    private void ListingFailed(StoredConnection connection, Exception error)
    {
        if (Record(connection.Id, new ListingProblem(FailureText(error), error.GetType().FullName)))
            Log.Warning("Model listing failed for {ConnectionId} ({ProviderId}): {ProviderCode} {Shape}",
                connection.Id, connection.ProviderId,
                (error as LlmProviderException)?.ProviderCode, ExceptionLogText.Shape(error));
    }

    // The provider's code and the error's message where there are any; otherwise the
    // error's type.
    private static string FailureText(Exception error)
    {
        var parts = new[] { (error as LlmProviderException)?.ProviderCode, error.Message.Trim() }
            .Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        // Example: code "401" and message "Unauthorized" give "Couldn't list models: 401
        // Unauthorized"; a blank message and no code give the type name.
        return $"{CouldNotList}: {(parts.Length == 0 ? error.GetType().Name : string.Join(" ", parts))}";
    }

    // Keeps the connection's problem and answers whether it differs from the one kept before,
    // so each cause is logged once.
    private bool Record(string connectionId, ListingProblem problem)
    {
        ListingProblem? previous = null;
        listingProblems.AddOrUpdate(connectionId, problem, (_, existing) =>
        {
            previous = existing;
            return problem;
        });
        // Records compare by value, so the same text and cause read as no change and are not
        // logged again; a new message under the same cause is logged.
        return previous != problem;
    }

    // The saved connections this catalog lists: those not served by a local tensor engine.
    private async Task<IEnumerable<StoredConnection>> RoutesAsync(CancellationToken cancellationToken)
    {
        var stored = await connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        // Connections served by a local tensor engine are left out of every pass here.
        return stored.Where(connection => connection.TensorEngine is null);
    }

    private static bool DiscoveryFailure(Exception error, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested
           && error is HttpRequestException or LlmProviderException or InvalidOperationException
               or NotSupportedException or IOException or TimeoutException or OperationCanceledException
               or JsonException or FormatException;
}
