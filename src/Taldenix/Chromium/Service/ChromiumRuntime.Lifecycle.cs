/*
 * Shuts the runtime down once. The first ShutdownAsync call starts a teardown that later calls
 * share. Teardown closes all pages on the UI thread and then ends CEF on the thread that
 * initialized it, either by queuing FinishShutdown on the main queue or by quitting the message
 * loop that thread is running.
 */
using Taldenix.Chromium.Service.Platform;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service;

internal sealed partial class ChromiumRuntime
{
    private sealed class ChromiumApp(IChromiumServicePlatform platform) : CefApp
    {
        protected override void OnBeforeCommandLineProcessing(
            string processType,
            CefCommandLine commandLine)
        {
            // An empty process type means the browser process, so platform switches are applied
            // only there.
            if (string.IsNullOrEmpty(processType))
            {
                platform.OnBeforeCommandLineProcessing(commandLine);
            }
        }
    }

    internal Task ShutdownAsync()
    {
        using (shutdownGate.EnterScope())
        {
            // The lock makes concurrent first callers share one teardown task.
            return teardown ??= TeardownAsync();
        }
    }

    private async Task TeardownAsync()
    {
        // Waits out any initialization in progress, so teardown never overlaps it.
        await lifecycle.WaitAsync();
        try
        {
            shuttingDown = true;
            if (!initialized)
            {
                return;
            }

            // The outer await gets the task built on the UI thread; the inner one waits until
            // every page reports Closed.
            await await OnUiAsync(() =>
            {
                var live = pages.Values.ToArray();
                foreach (var page in live)
                {
                    page.Close();
                }
                return Task.WhenAll(live.Select(page => page.Closed));
            });
            if (multiThreaded)
            {
                main.Add(FinishShutdown);
            }
            else
            {
                // Quitting makes RunMessageLoop return on the main thread, which then calls
                // FinishShutdown itself.
                await OnUiAsync(() =>
                {
                    CefRuntime.QuitMessageLoop();
                    return true;
                });
            }
            await shutdownComplete.Task;
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private void FinishShutdown()
    {
        // After shutdown has finished or failed, a second call does nothing.
        if (shutdownComplete.Task.IsCompleted)
        {
            return;
        }

        try
        {
            CefRuntime.Shutdown(false);
            initialized = false;
            shutdownComplete.TrySetResult();
        }
        catch (Exception exception)
        {
            shutdownComplete.TrySetException(exception);
        }
    }
}
