/*
 * Manages one Chromium connection shared by every embedded browser the plugin creates, and lets
 * the data store pause and resume it. Browser calls go through CallAsync, which admits them only
 * while the engine is not released and counts them until they finish. ReleaseAsync blocks new
 * admissions, waits for the count to reach zero, then shuts the connection and service down and
 * notifies each browser. ReopenAsync re-reads the user directory and lets blocked calls continue.
 * ConnectAsync creates the connection lazily and replaces it once closed, and the counters, gates
 * and browser set are changed under one lock.
 */
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Chromium.Client;

namespace Taldenix.Agent.Plugins.Chromium;

/// <summary>
/// Owns the plugin's Chromium connection.
/// </summary>

internal sealed class ChromiumEngine : IEmbeddedBrowserFactory, IDataStoreHolder, IAsyncDisposable
{
    IDataStore store;
    IClipboardService clipboard;
    /// <summary>
    /// Guards browsers, admitted, resumed, drained and disposed; no await ever happens while it is
    /// held.
    /// </summary>
    readonly System.Threading.Lock gate=new();
    /// <summary>
    /// Serializes ConnectAsync so concurrent callers never create two clients.
    /// </summary>
    readonly System.Threading.SemaphoreSlim connecting=new(1,1);
    /// <summary>
    /// Serializes the shutdown part of ReleaseAsync.
    /// </summary>
    readonly System.Threading.SemaphoreSlim releasing=new(1,1);
    readonly HashSet<ChromiumBrowser> browsers=[];
    ChromiumConnection? connection;
    /// <summary>
    /// Registration returned by the data store's HoldAsync; DisposeAsync disposes it last, after
    /// the browsers.
    /// </summary>
    IPluginRegistration? holding;
    /// <summary>
    /// User directory, replaced by ReopenAsync; used for connecting, stopping the service and the
    /// frames path.
    /// </summary>
    string root;
    /// <summary>
    /// Number of calls admitted by AdmitAsync or CloseAsync that have not yet reached Leave.
    /// </summary>
    int admitted;
    /// <summary>
    /// Non-null while released: new calls wait on its task, ReopenAsync completes it and
    /// DisposeAsync faults it.
    /// </summary>
    System.Threading.Tasks.TaskCompletionSource? resumed;
    /// <summary>
    /// Completed once admitted reaches zero while released.
    /// </summary>
    System.Threading.Tasks.TaskCompletionSource? drained;
    bool disposed;

    public ChromiumEngine(IDataStore dataStore,string root,IClipboardService clipboard)
    {
        store=dataStore;
        this.clipboard=clipboard;
        this.root=root;
        // Starts uncompleted, so Leave always has a drain to complete; the first ReleaseAsync after
        // an open replaces it before reading the count.
        drained=new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Recomputed on each access, so it follows root after ReopenAsync.
    /// </summary>
    internal string FramesDirectory=>System.IO.Path.Combine(root,"frames");

    internal static async System.Threading.Tasks.Task<ChromiumEngine> StartAsync(
        IDataStore store,
        IClipboardService clipboard,
        System.Threading.CancellationToken token)
    {
        var dataStore=store;
        var root=await store.GetUserDirectoryAsync(token).ConfigureAwait(false);
        var engine=new ChromiumEngine(dataStore,root,clipboard);
        try
        {
            // If HoldAsync fails, the engine is never returned and the exception is rethrown.
            engine.holding=await store.HoldAsync(engine,token).ConfigureAwait(false);
            return engine;
        }
        catch
        {
            engine.connecting.Dispose();
            throw;
        }
    }

    public IEmbeddedBrowser Create(string ownerId)
    {
        // New browsers are refused after disposal; each one is tracked so release and disposal can
        // reach it.
        using(gate.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            var browser=new ChromiumBrowser(this,ownerId,clipboard);
            browsers.Add(browser);
            return browser;
        }
    }

    /// <summary>An in-flight call keeps the connection out of shutdown until its reply arrives.</summary>

    internal async System.Threading.Tasks.Task<T> CallAsync<T>(Func<System.Threading.Tasks.Task<T>> call,System.Threading.CancellationToken token)
    {
        await AdmitAsync(token).ConfigureAwait(false);
        // Leave runs even when the call throws, so a failed call never keeps a release waiting.
        try{return await call().ConfigureAwait(false);}
        finally{Leave();}
    }

    internal System.Threading.Tasks.Task CallAsync(Func<System.Threading.Tasks.Task> call,System.Threading.CancellationToken token)
    {
        // Wraps the void call in a bool result so both overloads share one admission path.
        return CallAsync(async()=>{await call().ConfigureAwait(false);return true;},token);
    }

    async System.Threading.Tasks.Task AdmitAsync(System.Threading.CancellationToken token)
    {
        // Loops because another release can start before this caller wakes, so the state is
        // rechecked under the lock each time.
        for(;;)
        {
            System.Threading.Tasks.Task waiting;
            using(gate.EnterScope())
            {
                ObjectDisposedException.ThrowIf(disposed,this);
                if(resumed==null)
                {
                    admitted++;
                    return;
                }
                waiting=resumed.Task;
            }
            // Waits outside the lock; cancelling leaves admitted unchanged, and a gate faulted by
            // DisposeAsync throws ObjectDisposedException here.
            await waiting.WaitAsync(token).ConfigureAwait(false);
        }
    }

    void Leave()
    {
        using(gate.EnterScope())
        {
            // Example: two calls in flight and a release pending; the first Leave gives 1, the
            // second gives 0 and completes drained.
            var remaining=--admitted;
            if(remaining==0&&resumed!=null)drained!.TrySetResult();
        }
    }

    /// <summary>Waits for any earlier request to resolve its result before replacing a stopped service.</summary>

    internal async System.Threading.Tasks.Task<ChromiumConnection> ConnectAsync(System.Threading.CancellationToken token)
    {
        await connecting.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current=connection;
            // An open connection is reused as it is.
            if(current!=null&&!current.IsClosed)return connection!;
            if(connection!=null)await connection.DisposeAsync().ConfigureAwait(false);
            var client=await ChromiumClient.ConnectAsync(root,token).ConfigureAwait(false);
            try
            {
                // If initialization fails, the new client is disposed and never stored.
                await client.InitializeAsync(root,token).ConfigureAwait(false);
            }
            catch
            {
                await client.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            connection=new(client);
            return connection;
        }
        finally{connecting.Release();}
    }

    internal async System.Threading.Tasks.Task CloseAsync(ChromiumBrowser browser)
    {
        bool send;
        using(gate.EnterScope())
        {
            browsers.Remove(browser);
            // A close counts as an admitted call only when the engine is neither released nor
            // disposed; otherwise it runs without holding off a release.
            send=resumed==null&&!disposed;
            if(send)admitted++;
        }

        try{await browser.CloseLocallyAsync(send).ConfigureAwait(false);}
        finally{if(send)Leave();}
    }

    public async ValueTask ReleaseAsync(System.Threading.CancellationToken cancellationToken)
    {
        TaskCompletionSource wait;
        using(gate.EnterScope())
        {
            // Keeps an existing gate so callers already waiting on it stay blocked across repeated
            // releases.
            // An earlier pending release keeps its drain, so every release waits on the same one.
            if(resumed==null)drained=new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // resumed is set before admitted is read, so any later AdmitAsync waits instead of
            // raising the count.
            resumed??=new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // With nothing in flight the drain completes at once.
            if(admitted==0)drained!.TrySetResult();
            wait=drained!;
        }

        // Cancelling abandons only this wait; resumed stays set and new calls stay blocked until
        // ReopenAsync.
        await wait.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Releases that share a drain wake together; they shut down one after another.
        await releasing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current=connection;
            connection=null;
            try
            {
                // Only an open connection is asked to shut down; the finally disposes it even if
                // shutdown throws.
                if(current!=null&&!current.IsClosed)await current.Client.ShutdownAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                if(current!=null)await current.DisposeAsync().ConfigureAwait(false);
            }

            await ChromiumClient.StopServiceAsync(root,cancellationToken).ConfigureAwait(false);
            ChromiumBrowser[] released;
            // Snapshot taken under the lock so browsers closing during the loop do not change the
            // set being walked.
            using(gate.EnterScope())released=browsers.ToArray();
            foreach(var browser in released)await browser.ReleasedAsync().ConfigureAwait(false);
            // Removes saved frames recursively once every browser has been told of the release.
            if(System.IO.Directory.Exists(FramesDirectory))System.IO.Directory.Delete(FramesDirectory,true);
        }
        finally{releasing.Release();}
    }

    public async ValueTask ReopenAsync(System.Threading.CancellationToken cancellationToken)
    {
        // The directory is updated before the gate opens, so calls let through connect against the
        // new root.
        var root=await store.GetUserDirectoryAsync(cancellationToken).ConfigureAwait(false);
        this.root=root;
        TaskCompletionSource? waiting;
        using(gate.EnterScope())
        {
            waiting=resumed;
            resumed=null;
        }

        // Completed outside the lock; waiting AdmitAsync calls loop and now find resumed null.
        waiting?.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        using(gate.EnterScope())
        {
            // A second dispose returns at once.
            if(disposed)return;
            disposed=true;
            // Calls waiting in AdmitAsync fail with ObjectDisposedException instead of waiting
            // forever.
            resumed?.TrySetException(new ObjectDisposedException(nameof(ChromiumEngine)));
        }

        try
        {
            // disposed is already set, so no new call is admitted, while calls already in flight
            // are still waited for.
            await ReleaseAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            ChromiumBrowser[] remaining;
            using(gate.EnterScope())remaining=[.. browsers];
            foreach(var browser in remaining)await browser.DisposeAsync().ConfigureAwait(false);
            if(holding!=null)await holding.DisposeAsync().ConfigureAwait(false);
        }
        finally{connecting.Dispose();}
    }
}
