/*
 * Holds the runtime's page bookkeeping and the bridge to the CEF UI thread. OnUiAsync posts a
 * delegate to that thread and returns a task for its result. Create, page lookup, teardown and
 * failed-creation cleanup all run through it, so these callers read and change the pages
 * dictionary on that thread. Page events leave through the Publish callback without the sender
 * waiting.
 */
using Taldenix.Chromium.Contracts;
using System.Text.Json;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service;

internal sealed partial class ChromiumRuntime
{
    internal Task<T> OnUiAsync<T>(Func<T> action)
    {
        if (!initialized)
        {
            throw new InvalidOperationException("The Chromium service has shut down.");
        }

        // Continuations run asynchronously, so awaiting callers do not resume on the CEF UI
        // thread.
        var completed = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        CefRuntime.PostTask(
            CefThreadId.UI,
            new UiAction(() =>
            {
                try
                {
                    completed.TrySetResult(action());
                }
                catch (Exception exception)
                {
                    completed.TrySetException(exception);
                }
            }));
        return completed.Task;
    }

    internal ServicePage Page(Guid id)
    {
        if (!pages.TryGetValue(id, out var page))
        {
            throw new InvalidOperationException(
                "The page stopped. Open an address to start a new page.");
        }
        return page;
    }

    internal Task<Guid> Create(CreateBrowser request)
    {
        // The owner id becomes a directory name under the root, so empty ids, dot, dot-dot and any
        // id containing a slash, backslash or colon are rejected. For example, "a/b" fails while
        // "a.b" passes.
        if (string.IsNullOrWhiteSpace(request.OwnerId) || request.OwnerId is "." or ".." ||
            request.OwnerId.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            throw new ArgumentException("The Chromium owner is invalid.");
        }

        var page = new ServicePage(
            request,
            Path.Combine(root!, request.OwnerId),
            SendEvent,
            id => pages.Remove(id));
        // The page is registered before creation starts; a synchronous failure unregisters and
        // disposes it again.
        pages.Add(page.Id, page);
        try
        {
            var created = page.Create();
            return CreatedAsync(page, created);
        }
        catch
        {
            pages.Remove(page.Id);
            page.Dispose();
            throw;
        }
    }

    private async Task<Guid> CreatedAsync(ServicePage page, Task created)
    {
        try
        {
            await created;
            return page.Id;
        }
        catch
        {
            // An asynchronous failure cleans up on the UI thread, where pages is kept, and then
            // rethrows the creation error.
            await OnUiAsync(() =>
            {
                pages.Remove(page.Id);
                page.Dispose();
                return true;
            });
            throw;
        }
    }

    private void SendEvent(string name, ChromiumEvent value)
    {
        _ = PublishAsync(name, value);
    }

    private async Task PublishAsync(string name, ChromiumEvent value)
    {
        try
        {
            // Read once, so a concurrent change to Publish cannot null it between the check and
            // the call.
            var publish = Publish;
            if (publish is not null)
            {
                // Serialized by runtime type, so the properties of the concrete event are
                // included.
                await publish(name, JsonSerializer.SerializeToElement(
                    value,
                    value.GetType(),
                    ChromiumWire.Json));
            }
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError(
                "A Chromium event could not be published. {0}",
                exception);
        }
    }
}
