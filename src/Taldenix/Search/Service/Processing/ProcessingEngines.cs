/*
 * Manages installation, cancellation and removal of the text-recognition and media engines, and
 * reports their status together with an embedding status from a supplied delegate. Each install
 * runs as a background task registered per kind in a map under one lock. Its token is linked to a
 * shared stop source, so both a per-kind cancel and disposal can end it. The last error per kind
 * is kept until the next install attempt. Progress reports and each finished run call Changed so
 * listeners can refresh. After a successful install, the indexer requeues unavailable files of
 * matching media types.
 */
using Taldenix.Search.Contracts;
using Taldenix.Search.Platform;
using Taldenix.Search.Service.Indexing;
using Taldenix.Search.Service.Storage;

namespace Taldenix.Search.Service.Processing;

/// <summary>Cancellable installation of the supporting engines.</summary>
internal sealed class ProcessingEngines : IAsyncDisposable
{
    private readonly ITextRecognitionEngine _text;
    private readonly IMediaDecodingEngine _media;
    private readonly IndexWorker _indexer;
    private readonly Func<CancellationToken, Task<ProcessingEngineStatus>> _embedding;
    private readonly SearchLog _log;
    /// <summary>
    /// The gate guards downloads, failures and every Download's Progress; engine calls are made
    /// outside it.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// A kind has at most one entry, present from InstallAsync until the engine's install returns
    /// or throws.
    /// </summary>
    private readonly Dictionary<ProcessingEngineKind, Download> downloads = [];
    private readonly Dictionary<ProcessingEngineKind, string> failures = [];
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// This holds the first shutdown task, so repeated DisposeAsync calls await the same shutdown.
    /// </summary>
    private Task? disposal;

    /// <summary>Creates the processing-engine registry.</summary>
    public ProcessingEngines(
        ITextRecognitionEngine text,
        IMediaDecodingEngine media,
        IndexWorker indexer,
        Func<CancellationToken, Task<ProcessingEngineStatus>> embedding,
        SearchLog log)
    {
        _text = text;
        _media = media;
        _indexer = indexer;
        _embedding = embedding;
        _log = log;
    }

    /// <summary>
    /// PublishAsync invokes this; when it is null, no one is notified.
    /// </summary>
    internal Func<ValueTask>? Changed { get; set; }

    internal async Task<StorageReply<IReadOnlyList<ProcessingEngineStatus>>> ListAsync(
        CancellationToken token)
    {
        try
        {
            // Statuses are awaited in turn, in the order text, media, embedding. Only IO and
            // access errors become an unavailable reply; other exceptions propagate.
            return new StorageReply<IReadOnlyList<ProcessingEngineStatus>>([
                await StatusAsync(ProcessingEngineKind.TextRecognition, token).ConfigureAwait(false),
                await StatusAsync(ProcessingEngineKind.Media, token).ConfigureAwait(false),
                await _embedding(token).ConfigureAwait(false)]);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return new StorageReply<IReadOnlyList<ProcessingEngineStatus>>(
                null, Errors.Unavailable(exception));
        }
    }

    internal async Task<StorageReply<ProcessingEngineStatus>> InstallAsync(
        ProcessingEngineKind kind,
        CancellationToken token)
    {
        return await ReplyAsync(kind, async () =>
        {
            var current = await StatusAsync(kind, token).ConfigureAwait(false);
            // An engine in the Unavailable state is refused before any download starts.
            if (current.State == ProcessingEngineState.Unavailable)
                throw NotForThisComputer();
            lock (gate)
            {
                // A second install while one is running starts nothing and just returns the
                // current status.
                if (!downloads.ContainsKey(kind))
                {
                    // The earlier failure is cleared so a retry is not reported as failed.
                    failures.Remove(kind);
                    // The token source is linked to stopping so that disposal cancels every
                    // download.
                    var download = new Download(CancellationTokenSource
                        .CreateLinkedTokenSource(stopping.Token))
                    { Progress = new ProcessingEngineProgress("Checking", null, null, null) };
                    downloads[kind] = download;
                    // Run is assigned inside the lock, so DisposeCoreAsync, which reads Run under
                    // the same lock, sees it set for every registered download.
                    download.Run = Task.Run(() => RunAsync(kind, download));
                }
            }
            // The status is read after registration, so the reply normally shows the Checking
            // progress.
            return await StatusAsync(kind, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    internal async Task<StorageReply<ProcessingEngineStatus>> CancelAsync(
        ProcessingEngineKind kind,
        CancellationToken token)
    {
        Download? download;
        lock (gate) download = downloads.GetValueOrDefault(kind);
        // RunAsync's finally may already have disposed the token source when the run just ended,
        // so ObjectDisposedException is ignored. The reply is then the plain current status.
        try { if (download is not null) await download.Cancellation.CancelAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { }
        return await ReplyAsync(kind, () => StatusAsync(kind, token)).ConfigureAwait(false);
    }

    internal async Task<StorageReply<ProcessingEngineStatus>> RemoveAsync(
        ProcessingEngineKind kind,
        CancellationToken token)
    {
        return await ReplyAsync(kind, async () =>
        {
            var current = await StatusAsync(kind, token).ConfigureAwait(false);
            if (current.State == ProcessingEngineState.Unavailable)
                throw NotForThisComputer();
            lock (gate)
            {
                // Removal is refused while a download for that kind is registered.
                if (downloads.ContainsKey(kind))
                    throw new StorageFailure(new StorageError(StorageErrorKind.Validation,
                        "Cancel the download first.", "kind"));
            }
            await Engine(kind).RemoveAsync(token).ConfigureAwait(false);
            // Listeners are notified after the engine's files are removed, so they read the new
            // state.
            await PublishAsync().ConfigureAwait(false);
            return await StatusAsync(kind, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        return new(disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling stopping trips every linked download token and the requeue token.
        await stopping.CancelAsync().ConfigureAwait(false);
        Task[] runs;
        // This takes a snapshot of the runs still registered; the lock keeps it from racing with
        // additions and removals.
        lock (gate) runs = downloads.Values.Select(download => download.Run!).ToArray();
        await Task.WhenAll(runs).ConfigureAwait(false);
        // The engines are disposed only after the awaited runs finish.
        await _text.DisposeAsync().ConfigureAwait(false);
        await _media.DisposeAsync().ConfigureAwait(false);
        stopping.Dispose();
    }

    private async Task RunAsync(ProcessingEngineKind kind, Download download)
    {
        try
        {
            await Engine(kind).InstallAsync(new Reporter(this, download), download.Cancellation.Token)
                .ConfigureAwait(false);
            // The entry is dropped before requeueing, so status stops showing progress and a new
            // install of this kind may begin.
            lock (gate) downloads.Remove(kind);
            // Text recognition requeues image/ and application/pdf files; media requeues image/
            // and video/ files.
            IReadOnlyList<string> prefixes = kind == ProcessingEngineKind.TextRecognition
                ? ["image/", "application/pdf"]
                : ["image/", "video/"];
            try
            {
                // This uses the stopping token, not the download's, so only disposal interrupts
                // the requeue.
                await _indexer.RequeueUnavailableFilesAsync(prefixes, stopping.Token)
                    .ConfigureAwait(false);
            }
            catch (IOException exception)
            {
                _log.Error("Search could not set the items that needed the " + kind + " engine pending after its install.",
                    exception);
                // A requeue failure is reported as this kind's failure even though the install
                // itself succeeded.
                lock (gate) failures[kind] = Errors.Unavailable(exception).Message;
            }
        }
        catch (OperationCanceledException) when (download.Cancellation.IsCancellationRequested)
        {
            lock (gate) downloads.Remove(kind);
        }
        catch (Exception exception)
        {
            // The message is shown by StatusAsync until the next install clears it.
            lock (gate) { downloads.Remove(kind); failures[kind] = exception.Message; }
        }
        finally
        {
            // The token source is disposed here, which is why CancelAsync tolerates
            // ObjectDisposedException.
            download.Cancellation.Dispose();
            await PublishAsync().ConfigureAwait(false);
        }
    }

    private async Task<ProcessingEngineStatus> StatusAsync(
        ProcessingEngineKind kind,
        CancellationToken token)
    {
        // The installation is read outside the lock; progress and failure are then taken together
        // under it.
        var installation = await Engine(kind).ReadInstallationAsync(token).ConfigureAwait(false);
        ProcessingEngineProgress? progress;
        string? failure;
        lock (gate)
        {
            progress = downloads.GetValueOrDefault(kind)?.Progress;
            failure = failures.GetValueOrDefault(kind);
        }
        // The engine's state is mapped by name through Enum.Parse, so a name missing from
        // ProcessingEngineState throws ArgumentException.
        return new ProcessingEngineStatus(
            kind,
            installation.Name,
            Enum.Parse<ProcessingEngineState>(installation.State.ToString()),
            installation.Location,
            installation.ModelLocation,
            installation.FileCount,
            installation.Size,
            installation.License,
            installation.MissingFile,
            progress,
            failure);
    }

    private IProcessingEngine Engine(ProcessingEngineKind kind)
    {
        // Any other kind, including embedding, fails validation.
        return kind switch
        {
            ProcessingEngineKind.TextRecognition => _text,
            ProcessingEngineKind.Media => _media,
            _ => throw Errors.Fail(StorageErrorKind.Validation, "kind")
        };
    }

    private static StorageFailure NotForThisComputer()
    {
        return new StorageFailure(new StorageError(StorageErrorKind.Validation,
            "This engine is not available for this computer.", "kind"));
    }

    private async Task<StorageReply<ProcessingEngineStatus>> ReplyAsync(
        ProcessingEngineKind kind,
        Func<Task<ProcessingEngineStatus>> operation)
    {
        // A StorageFailure returns its own error; IO and access errors are logged and reported
        // unavailable; other exceptions propagate.
        try { return new StorageReply<ProcessingEngineStatus>(await operation().ConfigureAwait(false)); }
        catch (StorageFailure exception) { return new(null, exception.Error); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            _log.Error("An operation on the " + kind + " engine failed.", exception);
            return new StorageReply<ProcessingEngineStatus>(
                null, Errors.Unavailable(exception));
        }
    }

    internal async Task PublishAsync()
    {
        // This does nothing when no listener is set.
        if (Changed is not null) await Changed().ConfigureAwait(false);
    }

    private sealed class Download(CancellationTokenSource cancellation)
    {
        internal CancellationTokenSource Cancellation { get; } = cancellation;
        /// <summary>
        /// The initializer sets this when the download is created, and Reporter later replaces it
        /// under the gate.
        /// </summary>
        internal ProcessingEngineProgress Progress { get; set; } = null!;
        internal Task? Run { get; set; }
    }

    private sealed class Reporter(ProcessingEngines owner, Download download)
        : IProgress<EngineInstallProgress>
    {
        public void Report(EngineInstallProgress value)
        {
            // The progress is replaced under the owner's lock. Publishing then starts without
            // being awaited, so the installer's report call does not wait for listeners.
            lock (owner.gate)
                download.Progress = new ProcessingEngineProgress(
                    value.Stage, value.Item, value.Completed, value.Total);
            _ = owner.PublishAsync();
        }
    }
}
