/*
 * Holds the HTTP pipeline registration state of an SDK generation, and wraps response bodies so
 * that a pool operation lease stays held while the body is in use. SdkHttpConfiguration gathers
 * the creation mode, pipeline names, configured names and per-name logger definitions until it is
 * frozen. Snapshot freezes it, checks every configured name and returns a frozen copy.
 * SdkHttpResponseLease wraps the response content: each body access enters a use through the pool,
 * runs, fences against the pool, then releases that use. SdkHttpBodyStream applies the same
 * pattern to each stream call and disposes the lease when it is disposed. The lease returns its
 * own operation to the pool only once it is disposed and no stream cleanup is in progress.
 */
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Logging;
using DependencyOptionsServiceCollectionExtensions = Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>Mutable HTTP registration data that can be frozen into a snapshot.</summary>
internal sealed class SdkHttpConfiguration
{
    /// <summary>
    /// Keyed by pipeline name with ordinal comparison; each list keeps logger definitions in the
    /// order they were added.
    /// </summary>
    private readonly Dictionary<string, List<SdkHttpLoggerDefinition>> _loggers =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _pipelines = new(StringComparer.Ordinal);
    /// <summary>
    /// A list, so the same name may be recorded more than once; the names are checked against
    /// _pipelines only in Snapshot.
    /// </summary>
    private readonly List<string> _configured = new();
    private bool _selected;
    /// <summary>
    /// Once set, every mutator throws ObjectDisposedException; nothing resets it.
    /// </summary>
    private bool _frozen;

    internal InferenceHttpCreationMode Mode { get; private set; }

    /// <summary>
    /// Selecting the same mode again is allowed; only a different mode after a first selection
    /// throws.
    /// </summary>
    internal void SelectMode(InferenceHttpCreationMode mode)
    {
        ObjectDisposedException.ThrowIf(_frozen, this);
        if (_selected && Mode != mode)
        {
            throw new InvalidOperationException(
                "An SDK generation cannot select conflicting HTTP creation modes.");
        }
        Mode = mode;
        _selected = true;
    }

    internal void Freeze() => _frozen = true;

    internal void RecordPipeline(string name)
    {
        ObjectDisposedException.ThrowIf(_frozen, this);
        _pipelines.Add(name);
    }

    internal void RecordConfigured(string name)
    {
        ObjectDisposedException.ThrowIf(_frozen, this);
        _configured.Add(name);
    }

    /// <summary>
    /// Checks no frozen flag, so it also works on a snapshot. Names compare ordinally, so casing
    /// must match exactly.
    /// </summary>
    internal void ValidateName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!_pipelines.Contains(name))
        {
            throw new ArgumentException(
                $"The HTTP pipeline name '{name}' is not registered by a Connect library.", nameof(name));
        }
    }

    /// <summary>
    /// Only the first definition for a name registers an options action, so later definitions just
    /// append and this instance never adds the action twice. The action reads the loggers when a
    /// handler is built, from whichever configuration that SdkHttpMessageHandlerBuilder carries
    /// rather than from this instance. Builders of any other type are left untouched.
    /// </summary>
    internal void AddLogger(IHttpClientBuilder builder, SdkHttpLoggerDefinition logger)
    {
        ObjectDisposedException.ThrowIf(_frozen, this);
        if (!_loggers.TryGetValue(builder.Name, out var definitions))
        {
            _loggers.Add(builder.Name, definitions = new List<SdkHttpLoggerDefinition>());
            DependencyOptionsServiceCollectionExtensions.Configure<HttpClientFactoryOptions>(
                builder.Services, builder.Name, options =>
                {
                    options.HttpMessageHandlerBuilderActions.Add(handler =>
                    {
                        if (handler is SdkHttpMessageHandlerBuilder sdkHandler)
                            sdkHandler.Loggers = sdkHandler.Configuration.GetLoggers(builder.Name);
                    });
                });
        }
        definitions.Add(logger);
    }

    internal void RemoveLoggers(string name)
    {
        ObjectDisposedException.ThrowIf(_frozen, this);
        // Clears the list but keeps the key, so the registered options action still finds an entry
        // and GetLoggers yields an empty array instead of throwing.
        if (_loggers.TryGetValue(name, out var definitions)) definitions.Clear();
    }

    internal SdkHttpConfiguration Snapshot()
    {
        // The source is frozen before validation, so it rejects further changes even when an
        // unregistered configured name makes ValidateName throw.
        Freeze();
        foreach (var name in _configured) ValidateName(name);
        // The copy gets no configured names, and each logger list is copied, so clearing or
        // detaching the source later leaves the snapshot's lists intact.
        var copy = new SdkHttpConfiguration { Mode = Mode, _selected = _selected, _frozen = true };
        foreach (var (name, loggers) in _loggers)
            copy._loggers.Add(name, loggers.ToList());
        copy._pipelines.UnionWith(_pipelines);
        return copy;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for a name that never had a logger added; each call
    /// returns a new array.
    /// </summary>
    internal SdkHttpLoggerDefinition[] GetLoggers(string name) =>
        _loggers[name].ToArray();

    /// <summary>
    /// Not guarded by the frozen flag; after it, GetLoggers throws for every name.
    /// </summary>
    internal void Detach() => _loggers.Clear();
}

/// <summary>Response content that holds an operation lease until the body is released.</summary>
internal sealed class SdkHttpResponseLease : HttpContent
{
    private readonly Lock _gate = new();
    private readonly SdkHttpGenerationPool _owner;
    private readonly SdkHttpPipelineEntry _entry;
    private HttpContent? _content;
    /// <summary>
    /// Returned to the pool at most once, by ReleaseIfComplete, which nulls this field before
    /// making the call.
    /// </summary>
    private LlmOperationLifetime.Lease? _operation;
    /// <summary>
    /// _disposing blocks new body access as soon as disposal starts. _disposed marks disposal
    /// finished and, once _cleanup reaches zero, allows the operation lease to be released.
    /// </summary>
    private bool _disposing;
    private bool _disposed;
    private int _cleanup;

    internal SdkHttpResponseLease(SdkHttpGenerationPool owner, SdkHttpPipelineEntry entry,
        HttpContent content, LlmOperationLifetime.Lease operation)
    {
        _owner = owner;
        _entry = entry;
        _content = content;
        _operation = operation;
        // Copying the headers without validation makes the wrapper report the same content headers
        // as the content it wraps.
        foreach (var header in content.Headers)
            Headers.TryAddWithoutValidation(header.Key, header.Value);
    }

    private HttpContent Content
    {
        get
        {
            using var scope = _gate.EnterScope();
            ObjectDisposedException.ThrowIf(_disposing, this);
            return _content!;
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        // An unknown length reports false with a length of 0.
        var value = Content.Headers.ContentLength;
        length = value ?? 0;
        return value.HasValue;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, default);

    protected override async Task SerializeToStreamAsync(
        Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // Each body access follows the same order. Enter takes a use from the pool, and the inner
        // call runs with the operation's token. Fence then checks the pool and whether the lease
        // began disposing in the meantime, and disposing the operation returns the use.
        using var operation = Enter(cancellationToken);
        await Content.CopyToAsync(stream, context, operation.Token).ConfigureAwait(false);
        Fence(operation.Token);
    }

    protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        using var operation = Enter(cancellationToken);
        Content.CopyTo(stream, context, operation.Token);
        Fence(operation.Token);
    }

    protected override Stream CreateContentReadStream(CancellationToken cancellationToken)
    {
        using var operation = Enter(cancellationToken);
        var stream = Content.ReadAsStream(operation.Token);
        Fence(operation.Token);
        // The stream is wrapped so that disposing it disposes this lease and each of its calls
        // also goes through Enter and Fence.
        return new SdkHttpBodyStream(this, stream);
    }

    protected override Task<Stream> CreateContentReadStreamAsync() =>
        CreateContentReadStreamAsync(default);

    protected override async Task<Stream> CreateContentReadStreamAsync(CancellationToken cancellationToken)
    {
        using var operation = Enter(cancellationToken);
        var stream = await Content.ReadAsStreamAsync(operation.Token).ConfigureAwait(false);
        Fence(operation.Token);
        return new SdkHttpBodyStream(this, stream);
    }

    internal BodyOperation Enter(CancellationToken cancellationToken)
    {
        // The disposing check runs under the gate, but EnterBody runs outside it, so the gate is
        // never held while the pool is entered.
        using (var scope = _gate.EnterScope())
            ObjectDisposedException.ThrowIf(_disposing, this);
        return new BodyOperation(_owner, _entry, _owner.EnterBody(_entry, cancellationToken));
    }

    internal void Fence(CancellationToken token)
    {
        _owner.Fence(token);
        using var scope = _gate.EnterScope();
        // Rechecked after the work, so an access that overlapped a disposal throws
        // ObjectDisposedException instead of returning its result.
        ObjectDisposedException.ThrowIf(_disposing, this);
    }

    internal bool BeginStreamCleanup()
    {
        using var scope = _gate.EnterScope();
        // Returns false once disposal has finished; otherwise the count holds back the operation
        // release until EndStreamCleanup.
        if (_disposed) return false;
        _cleanup++;
        return true;
    }

    internal void EndStreamCleanup()
    {
        using (var scope = _gate.EnterScope())
        {
            _cleanup--;
            // Example: async stream disposal raises _cleanup to 1, and disposing the lease sets
            // _disposed but releases nothing. This decrement to 0 then releases the operation.
            ReleaseIfComplete();
        }
    }

    internal void Failed(object resource, Exception error) =>
        _owner.RecordFailure(_entry, resource, error);

    /// <summary>
    /// Marks the lease disposed after the body stream failed to close and
    /// records the failure; the ongoing stream cleanup releases the lease.
    /// </summary>
    internal void StreamCleanupFailed(Stream stream, Exception error)
    {
        using (var scope = _gate.EnterScope())
        {
            // Sets both flags without disposing the inner content, so a later Dispose returns at
            // once. The cleanup still in progress releases the operation through EndStreamCleanup.
            _disposing = true;
            _disposed = true;
        }
        // The failing resource is recorded as the pair of this lease and the inner stream.
        _owner.RecordFailure(_entry, (this, stream), error);
    }

    protected override void Dispose(bool disposing)
    {
        if (!disposing) return;
        HttpContent content;
        using (var scope = _gate.EnterScope())
        {
            // Repeated or concurrent Dispose calls return here, so the inner content is disposed
            // only once.
            if (_disposing) return;
            _disposing = true;
            content = _content!;
        }
        try { content.Dispose(); }
        catch (Exception error) { Failed(content, error); throw; }
        finally
        {
            try { base.Dispose(true); }
            finally
            {
                using var scope = _gate.EnterScope();
                _disposed = true;
                _content = null;
                ReleaseIfComplete();
            }
        }
    }

    private void ReleaseIfComplete()
    {
        // Both callers hold the gate. Nulling the field before ReleaseUse keeps the operation from
        // being released twice.
        if (!_disposed || _cleanup != 0 || _operation is null) return;
        var operation = _operation;
        _operation = null;
        _owner.ReleaseUse(_entry, operation);
    }

    /// <summary>Holds a body operation lease and releases it when disposed.</summary>
    internal sealed class BodyOperation(SdkHttpGenerationPool owner,
        SdkHttpPipelineEntry entry, LlmOperationLifetime.Lease operation) : IDisposable
    {
        internal CancellationToken Token => operation.Token;
        /// <summary>
        /// Each call releases the use, so it is meant for a single using scope.
        /// </summary>
        public void Dispose() => owner.ReleaseUse(entry, operation);
    }
}

/// <summary>Owns exactly the stream cleanup and one response-lease cleanup reference.</summary>
internal sealed class SdkHttpBodyStream(SdkHttpResponseLease owner, Stream stream) : Stream
{
    /// <summary>
    /// An int so that Interlocked.Exchange lets exactly one caller of Dispose or DisposeAsync claim
    /// disposal.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Capability, length and position members pass straight to the inner stream without entering a
    /// body operation.
    /// </summary>
    public override bool CanRead => stream.CanRead;
    public override bool CanSeek => stream.CanSeek;
    public override bool CanWrite => stream.CanWrite;
    public override long Length => stream.Length;
    public override long Position { get => stream.Position; set => stream.Position = value; }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // Synchronous calls pass a default token, so only the pool operation's token can cancel
        // them.
        using var operation = owner.Enter(default);
        var count = stream.Read(buffer);
        owner.Fence(operation.Token);
        return count;
    }

    public override async ValueTask<int> ReadAsync(
        Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var operation = owner.Enter(cancellationToken);
        var count = await stream.ReadAsync(buffer, operation.Token).ConfigureAwait(false);
        owner.Fence(operation.Token);
        return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) =>
        Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        using var operation = owner.Enter(default);
        stream.Write(buffer);
        owner.Fence(operation.Token);
    }

    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var operation = owner.Enter(cancellationToken);
        await stream.WriteAsync(buffer, operation.Token).ConfigureAwait(false);
        owner.Fence(operation.Token);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Flush()
    {
        using var operation = owner.Enter(default);
        stream.Flush();
        owner.Fence(operation.Token);
    }

    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        using var operation = owner.Enter(cancellationToken);
        await stream.FlushAsync(operation.Token).ConfigureAwait(false);
        owner.Fence(operation.Token);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        using var operation = owner.Enter(default);
        var position = stream.Seek(offset, origin);
        owner.Fence(operation.Token);
        return position;
    }

    public override void SetLength(long value)
    {
        using var operation = owner.Enter(default);
        stream.SetLength(value);
        owner.Fence(operation.Token);
    }

    protected override void Dispose(bool disposing)
    {
        // Only the first disposing call disposes the lease; the inner stream itself is not
        // disposed here.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
            owner.Dispose();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        // If the stream was already disposed, or the lease had finished disposing, the inner
        // stream is not disposed and only base cleanup runs.
        if (Interlocked.Exchange(ref _disposed, 1) != 0 || !owner.BeginStreamCleanup())
        {
            await base.DisposeAsync().ConfigureAwait(false);
            return;
        }
        List<Exception> errors = [];
        try
        {
            try { await stream.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error)
            {
                errors.Add(error);
                // On a close failure the lease is marked disposed instead of being disposed
                // normally, so the lease disposal below is skipped.
                owner.StreamCleanupFailed(stream, error);
            }
            if (errors.Count == 0)
            {
                try { owner.Dispose(); }
                catch (Exception error) { errors.Add(error); }
            }
        }
        finally
        {
            // Always ends the cleanup reference taken above, which releases the lease's operation
            // once the lease is marked disposed.
            owner.EndStreamCleanup();
            await base.DisposeAsync().ConfigureAwait(false);
        }
        // Failures from closing the inner stream or disposing the lease are raised together, after
        // cleanup has finished.
        SdkHttpGenerationPool.ThrowFailures(errors);
        GC.SuppressFinalize(this);
    }
}
