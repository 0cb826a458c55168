/*
 * Initializes CEF once for one store root and tracks whether the runtime is serving and running.
 * InitializeAsync validates the root, then queues the CEF setup onto the process main queue. In
 * the single-threaded mode, that same queued action also runs the message loop on the main thread
 * until shutdown. Request threads check the volatile flags, while the lifecycle semaphore keeps
 * initialization and teardown from running at the same time.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Taldenix.Chromium.Contracts;
using Taldenix.Chromium.Service.Platform;
using Xilium.CefGlue;

namespace Taldenix.Chromium.Service;

/// <summary>
/// Owns CEF initialization on its dedicated UI thread. Controller requests run
/// browser work through UI tasks while call contexts stay on normal threads.
/// </summary>
internal sealed partial class ChromiumRuntime(
    IChromiumServicePlatform platform,
    string[] arguments,
    BlockingCollection<Action> main) : IDisposable
{
    /// <summary>
    /// Serializes InitializeAsync and TeardownAsync.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly Lock shutdownGate = new();
    /// <summary>
    /// Keyed by page id and reached through UI-thread work.
    /// </summary>
    private readonly Dictionary<Guid, ServicePage> pages = [];
    /// <summary>
    /// Completed or faulted by FinishShutdown, or faulted when the main-thread setup fails after
    /// initialization; teardown awaits it.
    /// </summary>
    private readonly TaskCompletionSource shutdownComplete =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? teardown;
    /// <summary>
    /// Set once, to the full path of the first successful initialization.
    /// </summary>
    private string? root;
    private bool multiThreaded;
    private volatile bool initialized;
    private volatile bool shuttingDown;

    internal Func<string, JsonElement, Task>? Publish { get; set; }

    internal async Task<string> InitializeAsync(string requestedRoot, CancellationToken token)
    {
        await lifecycle.WaitAsync(token);
        try
        {
            RequireServing();
            var path = Path.GetFullPath(requestedRoot);
            if (root is not null)
            {
                // A repeat call for the same normalized path just returns the version again;
                // "store/../store" and "store" resolve alike, while any other path is refused.
                if (root != path)
                {
                    throw new InvalidOperationException(
                        "The Chromium service already serves another store.");
                }
                return CefRuntime.ChromeVersion;
            }

            var sandbox = platform.CheckSandbox(path);
            // A non-null result is the reason the sandbox cannot be used, and it fails the call.
            if (sandbox is not null)
            {
                throw new InvalidOperationException(sandbox);
            }

            var ready = new TaskCompletionSource<string>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // CEF setup runs on the main thread through the queue that Program consumes, and this
            // call waits on ready for the version.
            main.Add(() =>
            {
                try
                {
                    Directory.CreateDirectory(path);
                    var settings = new CefSettings
                    {
                        WindowlessRenderingEnabled = true,
                        NoSandbox = false,
                        RootCachePath = path,
                        RemoteDebuggingPort = 0,
                        LogFile = Path.Combine(path, "cef.log"),
                        LogSeverity = CefLogSeverity.Warning,
                        KeychainServiceName = "Taldenix Chromium Safe Storage",
                        KeychainAccountName = "Taldenix Chromium",
                    };
                    var libcef = platform.Configure(
                        settings,
                        AppContext.BaseDirectory);
                    // Read after Configure, which decides the message-loop mode that shutdown
                    // later follows.
                    multiThreaded = settings.MultiThreadedMessageLoop;
                    platform.PrepareProcess();
                    // Points the libcef imports of the CefGlue assembly at the configured library;
                    // returning zero for other names leaves them to default resolution. This must
                    // be set before CefRuntime.Load.
                    NativeLibrary.SetDllImportResolver(
                        typeof(CefRuntime).Assembly,
                        (name, _, _) =>
                            name == "libcef"
                                ? NativeLibrary.Load(libcef)
                                : IntPtr.Zero);
                    CefRuntime.Load();
                    CefRuntime.Initialize(
                        new CefMainArgs([Environment.ProcessPath!]),
                        settings,
                        new ChromiumApp(platform),
                        platform.SandboxInfo(arguments));
                    platform.RestoreProcess();
                    // root and initialized are set only after Initialize succeeds, so a failure
                    // before this point leaves root unset and the flag false.
                    root = path;
                    initialized = true;
                    // Resolved before the message loop, which blocks this thread until it is quit.
                    ready.TrySetResult(CefRuntime.ChromeVersion);
                    if (!multiThreaded)
                    {
                        CefRuntime.RunMessageLoop();
                        FinishShutdown();
                    }
                }
                catch (Exception exception)
                {
                    ready.TrySetException(exception);
                    // Once ready holds its result, TrySetException leaves it unchanged, so a
                    // message-loop failure is reported only through shutdownComplete.
                    if (initialized)
                    {
                        shutdownComplete.TrySetException(exception);
                    }
                }
            }, token);
            return await ready.Task;
        }
        finally
        {
            lifecycle.Release();
        }
    }

    internal void RequireServing()
    {
        if (shuttingDown)
        {
            throw new InvalidOperationException("The Chromium service has shut down.");
        }
    }

    internal void RequireRunning()
    {
        RequireServing();
        if (!initialized)
        {
            throw new InvalidOperationException("The Chromium service is not initialized.");
        }
    }

    public void Dispose()
    {
        // Only the semaphore is released here; CEF shutdown goes through ShutdownAsync.
        lifecycle.Dispose();
    }

    /// <summary>
    /// Adapts a delegate to a CefTask so it can be posted to a CEF thread.
    /// </summary>
    private sealed class UiAction(Action action) : CefTask
    {
        protected override void Execute() => action();
    }
}
