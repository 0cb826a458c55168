/*
 * Keeps a source list current by fetching it once at construction and again each time the client's
 * change stream yields, passing each result to `shown` and each error message to `failed`. Refresh
 * requests are coalesced: while a fetch loop runs, further calls only set `pending` and return the
 * running task, so the loop makes one more pass. Disposal cancels the shared `lifetime` token,
 * waits for the watch loop and any running refresh, then disposes the token source.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Taldenix.Search.Client;
using Taldenix.Search.Contracts;

namespace Taldenix.Search.Components;

internal sealed class SourceCatalogFeed : IAsyncDisposable
{
    private readonly SearchClient client;
    private readonly Action<SourceList> shown;
    private readonly Action<string> failed;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task watching;
    private Task? refreshing;
    private Task? disposing;
    private bool pending;

    public SourceCatalogFeed(SearchClient client, Action<SourceList> shown, Action<string> failed)
    {
        this.client = client;
        this.shown = shown;
        this.failed = failed;
        watching = WatchAsync();
        _ = RefreshAsync();
    }

    public Task RefreshAsync()
    {
        pending = true;
        // A running refresh is reused, and the `pending` flag makes its loop fetch again
        // afterwards. For example, three calls during one fetch cause one extra fetch, not three.
        return refreshing is { IsCompleted: false } active ? active : refreshing = RefreshCoreAsync();
    }

    /// <summary>
    /// The `??=` keeps the first disposal task, so repeated calls await the same work.
    /// </summary>
    public ValueTask DisposeAsync() => new(disposing ??= DisposeCoreAsync());

    private async Task DisposeCoreAsync()
    {
        await lifetime.CancelAsync();
        await watching;
        if (refreshing is { } refresh) await refresh;
        // The token source is disposed only after both tasks finish, because they still read its
        // token until then.
        lifetime.Dispose();
    }

    private async Task WatchAsync()
    {
        try
        {
            // Awaiting each refresh means the next change is read only after the current refresh
            // loop has finished.
            await foreach (var _ in client.WatchChangesAsync(lifetime.Token))
                await RefreshAsync();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            // Reporting this error ends watching; nothing here restarts the stream.
            failed(exception.Message);
        }
    }

    private async Task RefreshCoreAsync()
    {
        do
        {
            // `pending` is cleared before the fetch so that a request arriving during the fetch
            // sets it again and forces another pass.
            pending = false;
            try
            {
                var reply = await client.ListAsync(lifetime.Token);
                if (reply.Error is { } error) failed(error.Message);
                else shown(reply.Value ?? throw new InvalidDataException("The source catalog returned no result."));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Disposal cancelled the token, so the loop exits without reporting anything.
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not come from `lifetime` is reported as a failure, and
                // the loop can still continue if `pending` is set.
                failed("The source catalog request did not complete.");
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or InvalidDataException)
            {
                failed(exception.Message);
            }
        } while (pending && !lifetime.IsCancellationRequested);
    }
}
