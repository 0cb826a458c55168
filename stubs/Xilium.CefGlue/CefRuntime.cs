// Stand-in for Xilium.CefGlue's CefRuntime, the entry of the Chromium Embedded Framework (a renderer
// that no registry serves here). It runs the engine's UI thread and message loop for real, so the
// service's tasks, handlers and shutdown run as they would; it loads no native library.
using System.Collections.Concurrent;

namespace Xilium.CefGlue;

public static class CefRuntime
{
    private static BlockingCollection<Action>? ui;
    private static Thread? uiThread;
    private static bool multiThreaded;

    /// <summary>The version the stand-in reports in place of a Chromium build.</summary>
    public static string ChromeVersion => "0.0.0.0-stand-in";

    /// <summary>
    /// Does nothing in this stub, unlike CefGlue, whose Load finds and loads the native CEF library
    /// before Initialize.
    /// </summary>
    public static void Load()
    {
    }

    public static void Initialize(CefMainArgs args, CefSettings settings, CefApp? application, IntPtr windowsSandboxInfo)
    {
        if (ui is not null)
        {
            throw new InvalidOperationException("The browser engine is already initialized.");
        }

        application?.BeforeCommandLineProcessing(string.Empty, new CefCommandLine());
        ui = new BlockingCollection<Action>();
        multiThreaded = settings.MultiThreadedMessageLoop;
        if (multiThreaded)
        {
            var queue = ui;
            uiThread = new Thread(() => Drain(queue)) { IsBackground = true, Name = "CEF UI" };
            uiThread.Start();
        }
    }

    /// <summary>
    /// The thread id is ignored here and every task goes to the one queue, unlike CEF, which runs
    /// it on the named thread. False comes only before Initialize or once the queue has stopped
    /// taking tasks.
    /// </summary>
    public static bool PostTask(CefThreadId threadId, CefTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        var queue = ui;
        if (queue is null || queue.IsAddingCompleted)
        {
            return false;
        }

        try
        {
            queue.Add(task.Run);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Runs the UI tasks on the calling thread until QuitMessageLoop.</summary>
    public static void RunMessageLoop()
    {
        var queue = ui ?? throw new InvalidOperationException("The browser engine is not initialized.");
        Drain(queue);
    }

    public static void QuitMessageLoop() => ui?.CompleteAdding();

    public static void Shutdown(bool force)
    {
        var queue = ui;
        if (queue is null)
        {
            return;
        }

        if (!queue.IsAddingCompleted)
        {
            queue.CompleteAdding();
        }

        if (multiThreaded && uiThread is not null && uiThread != Thread.CurrentThread)
        {
            uiThread.Join();
        }

        uiThread = null;
        ui = null;
    }

    public static CefValue? ParseJson(string json, CefJsonParserOptions options)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            return new CefValue(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    internal static void Post(Action action)
    {
        var queue = ui;
        if (queue is not null && !queue.IsAddingCompleted)
        {
            try
            {
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private static void Drain(BlockingCollection<Action> queue)
    {
        foreach (var action in queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.TraceError("A browser engine task failed. {0}", exception);
            }
        }
    }
}

public abstract class CefTask
{
    protected abstract void Execute();

    internal void Run() => Execute();
}
