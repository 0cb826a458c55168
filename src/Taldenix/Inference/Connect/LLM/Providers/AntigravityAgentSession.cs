/*
 * Runs a conversation with a long-lived command-line agent that exchanges line-delimited JSON
 * events over its standard streams. OpenAsync starts the child process, and a background ReadAsync
 * loop parses each stdout line into a ProcessLine on a per-process channel, tagged with a
 * generation number. ProduceTurnAsync writes one prompt per turn and drains that channel through a
 * TurnMapper, which turns steps and the final result into portable agent events. All mutable state
 * is guarded by _sync, and the session state moves from Idle to Running and back for each turn.
 * Unexpected output, protocol errors, cancellation or process loss move it to Faulted, after which
 * every turn throws. Changing launch options restarts the child on the same conversation, and
 * disposal retires the session through _retirement.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Connect.LLM.Internal;

namespace Taldenix.Inference.Connect.LLM.Providers;

// Provider-private continuation: owns child CLI process and sequence.
internal sealed class AntigravityAgentSession : ILlmAgentSession
{
    /// <summary>
    /// No code path leaves Faulted or Disposed: Running and Idle are set only by a turn, and
    /// FaultLocked acts only from Idle or Running.
    /// </summary>
    private enum SessionState { Idle, Running, Faulted, Disposed }

    private readonly IAntigravityCliSessionProcessFactory _factory;
    /// <summary>
    /// One item handed from the reader to a turn: a parsed event, an error, or neither, which marks
    /// the end of stdout. Generation records which process start produced it.
    /// </summary>
    private readonly record struct ProcessLine(int Generation, AntigravityEvent? Event, Exception? Error)
    {
        /// <summary>
        /// End carries generation 0; ReadAsync stamps its own generation onto it with a
        /// with-expression before writing it.
        /// </summary>
        public static ProcessLine End { get; } = new(0, null, null);
        public bool IsEnd => Event is null && Error is null;
    }
    /// <summary>
    /// Guards every mutable field below. It is taken both through lock statements and EnterScope,
    /// and TurnMapper.Map runs while it is held.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Collects exceptions from killing, disposing and reading processes and from deleting schema
    /// folders; ThrowCleanupFailures rethrows whatever has been collected.
    /// </summary>
    private readonly List<Exception> _cleanupFailures = [];
    private readonly NoAgentResources _resources = new(LlmAgentResourceStopStatus.Unsupported);
    /// <summary>
    /// Public calls enter an operation on this before doing work, and DisposeAsync passes
    /// RetireSessionAsync to its RetireAsync.
    /// </summary>
    private readonly LlmOperationLifetime _retirement = new();
    /// <summary>
    /// Bounds how long ReopenAsync waits for the old child to exit after its input is closed.
    /// </summary>
    private static readonly TimeSpan ReopenExitTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bounds how long StartProcessAsync waits for the first line, which must be the init event
    /// naming the conversation.
    /// </summary>
    internal static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(60);
    private readonly string _executable;
    private readonly string _workingDirectory;
    private readonly ILlmDataFolder _dataFolder;
    /// <summary>
    /// Options from open time, used as fallbacks for each request; _launch below holds the options
    /// the running child was actually started with.
    /// </summary>
    private readonly AntigravityLaunch _defaults;
    private readonly LlmConnection _connection;
    private readonly AntigravityHostTools? _hostTools;
    private IAntigravityCliSessionProcess? _process;
    /// <summary>
    /// Replaced with a fresh channel on every process start, so lines from a closed child never
    /// reach a later turn.
    /// </summary>
    private Channel<ProcessLine> _lines = Channel.CreateUnbounded<ProcessLine>();
    private string? _schemaDirectory;
    private Task _reader = Task.CompletedTask;
    private AntigravityLaunch _launch;
    /// <summary>
    /// Incremented on each process start. The reader and WriteProcessLine drop lines whose
    /// generation no longer matches, so a replaced child cannot feed the current turn.
    /// </summary>
    private int _generation;
    private SessionState _state;
    /// <summary>
    /// True only during the handshake and while a turn reads output. The reader faults the session
    /// when an event arrives while this is false.
    /// </summary>
    private bool _expectingOutput;
    /// <summary>
    /// The reason reported by ThrowIfUnavailable; FaultForTermination may append process
    /// termination messages to it.
    /// </summary>
    private string? _fault;
    private string? _threadId;
    /// <summary>
    /// Prepended to prompts until one carrying it is written successfully; the opening notice is
    /// then emitted once as a warning.
    /// </summary>
    private string? _introduction;
    private string? _openingNotice;
    /// <summary>
    /// Last cumulative counters reported by a result, valid only while _baselineGeneration matches
    /// the process generation. SettleUsage subtracts it to get one turn's growth.
    /// </summary>
    private AntigravityUsage? _baseline;
    private int _baselineGeneration;
    /// <summary>
    /// Usage of the first and last finished agent_response steps of the current turn; both are
    /// reset when a turn is admitted.
    /// </summary>
    private LlmUsage? _firstStepUsage;
    private LlmUsage? _lastStepUsage;
    /// <summary>
    /// Shared with each turn's AntigravityStepLedger and cleared on every process start, so step
    /// indexes are tracked per child.
    /// </summary>
    private readonly HashSet<(int Generation, int StepIndex)> _accountedSteps = [];
    /// <summary>
    /// Read under the lock because TurnMapper writes these fields while holding it.
    /// </summary>
    internal LlmUsage? FirstStepUsage { get { using (_sync.EnterScope()) return _firstStepUsage; } }
    internal LlmUsage? LastStepUsage { get { using (_sync.EnterScope()) return _lastStepUsage; } }

    /// <summary>
    /// Only stores its arguments; no child is running until StartProcessAsync succeeds. The launch
    /// starts equal to the defaults.
    /// </summary>
    private AntigravityAgentSession(
        IAntigravityCliSessionProcessFactory factory, string executable, string workingDirectory,
        ILlmDataFolder dataFolder, AntigravityLaunch defaults, LlmConnection connection,
        AntigravityHostTools? hostTools, string? introduction, string? openingNotice)
    {
        _factory = factory;
        _hostTools = hostTools;
        _executable = executable;
        _workingDirectory = workingDirectory;
        _dataFolder = dataFolder;
        _defaults = defaults;
        _connection = connection;
        _launch = defaults;
        _introduction = introduction;
        _openingNotice = openingNotice;
    }

    /// <summary>The Antigravity conversation ID.</summary>
    public string ThreadId =>
        _threadId ?? throw new InvalidOperationException("The session has no conversation yet.");

    /// <inheritdoc />
    public string SessionId => ThreadId;

    /// <summary>
    /// Creates the session and performs the handshake. On any failure the half-built session is
    /// disposed: if disposal also throws, both exceptions are wrapped in an AggregateException,
    /// otherwise the original is rethrown.
    /// </summary>
    public static async Task<AntigravityAgentSession> OpenAsync(
        IAntigravityCliSessionProcessFactory factory, string executable, string workingDirectory, ILlmDataFolder dataFolder,
        AntigravityLaunch launch, string? conversationId, LlmConnection connection, AntigravityHostTools? hostTools,
        string? introduction, string? openingNotice, CancellationToken cancellationToken)
    {
        // Called before anything is created; its return value is not used here.
        AntigravityCliLlmClient.ResolveCapabilities(connection, launch.ModelId);
        var session = new AntigravityAgentSession(factory, executable, workingDirectory, dataFolder, launch, connection, hostTools, introduction, openingNotice);
        try
        {
            // The start runs under the token of an operation entered on _retirement rather than
            // the bare caller token.
            using var operation = session._retirement.Enter(cancellationToken);
            await session.StartProcessAsync(launch, conversationId, operation.Token).ConfigureAwait(false);
            return session;
        }
        catch (Exception failure)
        {
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch (Exception cleanup) { throw new AggregateException([failure, cleanup]); }
            throw;
        }
    }

    public Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // The same static capability set is returned for every model and launch.
        return Task.FromResult(AntigravityNativeAgent.Capabilities);
    }
    /// <summary>
    /// Validates its arguments but performs no measurement: no model is named, and the diagnostic
    /// explains that the provider owns the context.
    /// </summary>
    public Task<LlmRequestAccounting> MeasureContextAsync(
        LlmAgentContext proposedContext, CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(proposedContext);
        return Task.FromResult(new LlmRequestAccounting
        {
            ModelId = null,
            Diagnostic = "Provider-owned context does not support host replacement accounting.",
        });
    }
    /// <summary>
    /// These methods are not async, so the exception from NativeAgentContract is thrown at the call
    /// itself rather than returned as a faulted task.
    /// </summary>
    public Task<LlmAgentContextStatus> GetContextStatusAsync(LlmAgentTurnRequest? prospectiveTurn = null, CancellationToken cancellationToken = default) { using var operation = _retirement.Enter(cancellationToken); throw NativeAgentContract.UnsupportedContext(operation.Token); }
    public Task<LlmAgentContext> CaptureContextAsync(LlmAgentContextCaptureOptions? options = null, CancellationToken cancellationToken = default) { using var operation = _retirement.Enter(cancellationToken); throw NativeAgentContract.UnsupportedContext(operation.Token); }
    public LlmCompactionResponsibility CompactionResponsibility => LlmCompactionResponsibility.Provider;
    public Task<LlmAgentCompactedEvent> CompactNowAsync(CancellationToken cancellationToken = default) { using var operation = _retirement.Enter(cancellationToken); throw NativeAgentContract.UnsupportedContext(operation.Token); }
    public Task ReplaceContextAsync(LlmAgentContext context, long expectedRevision, CancellationToken cancellationToken = default) { using var operation = _retirement.Enter(cancellationToken); throw NativeAgentContract.UnsupportedContext(operation.Token); }

    /// <summary>
    /// As an async iterator nothing runs until enumeration begins; awaiting the faulted task then
    /// throws, and the yield break only makes this method an iterator.
    /// </summary>
    public async IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(
        LlmAgentTurnContinuation continuation, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken);
        await Task.FromException(NativeAgentContract.UnsupportedContext(operation.Token)).ConfigureAwait(false);
        yield break;
    }

    /// <summary>
    /// The turn stream runs through _retirement.StreamAsync, which supplies the token that
    /// ProduceTurnAsync observes.
    /// </summary>
    public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(
        LlmAgentTurnRequest request, CancellationToken cancellationToken = default) => _retirement.StreamAsync(
        token => ProduceTurnAsync(request, token),
        cancellationToken);

    private async IAsyncEnumerable<LlmAgentEvent> ProduceTurnAsync(
        LlmAgentTurnRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Admit builds the launch options and the prompt text. Input is empty only when the
        // request has no content and no introduction is pending.
        var (launch, input, schema, introduced) = Admit(request);
        // An empty prompt produces a started and completed pair without touching the child or
        // changing the state.
        if (input.Length == 0)
        {
            lock (_sync) ThrowIfUnavailable();
            var openingTurnId = Guid.NewGuid().ToString("N");
            yield return new LlmAgentTurnStartedEvent(ThreadId, openingTurnId);
            yield return new LlmAgentTurnCompletedEvent(ThreadId, openingTurnId,
                LlmAgentCompletionReason.Completed, null);
            yield break;
        }
        // Decides whether TurnMapper may emit running usage updates before the final result.
        var usageDeltasSupported = AntigravityCliLlmClient.ResolveCapabilities(
                _connection, launch.ModelId).SupportsUsageDeltas != InferenceSupport.Unsupported;
        cancellationToken.ThrowIfCancellationRequested();
        // Admission happens atomically: availability, the one-turn-at-a-time rule, the counter
        // reset and the leftover-output check all run under one lock.
        lock (_sync)
        {
            ThrowIfUnavailable();
            if (_state != SessionState.Idle) throw new InvalidOperationException("An Antigravity session runs one turn at a time.");
            _firstStepUsage = null;
            _lastStepUsage = null;
            // Stopped but unobserved output would otherwise contaminate this turn.
            if (_lines.Reader.TryPeek(out _))
            {
                FaultLocked("The Antigravity CLI produced output while no turn was active.");
                ThrowIfUnavailable();
            }
            // Running is set before the first await, so from here on the finally block owns any
            // failure or abandonment.
            _state = SessionState.Running;
        }
        var turnId = Guid.NewGuid().ToString("N");
        // Becomes true only once the turn is settled as finished or faulted. The finally block
        // abandons the child otherwise, which covers exceptions, cancellation and a consumer that
        // stops enumerating early, because disposing an async iterator runs its finally blocks.
        var settled = false;
        try
        {
            // Closed host tools force both the tools and the child to reopen even when the launch
            // options did not change.
            if (_hostTools is { Closed: true } tools)
            {
                var folder = await _dataFolder.ReadAsync(cancellationToken).ConfigureAwait(false);
                await tools.ReopenAsync(folder, cancellationToken).ConfigureAwait(false);
                await ReopenAsync(launch, cancellationToken).ConfigureAwait(false);
            }
            else if (launch != _launch)
            {
                await ReopenAsync(launch, cancellationToken).ConfigureAwait(false);
            }

            // Runs after any reopen, so the host tools see the new generation.
            _hostTools?.BeginTurn(ThreadId, turnId, _generation);
            // The mapper captures _generation here, after any reopen.
            var mapper = new TurnMapper(this, turnId, schema, request.OutputSchema, usageDeltasSupported);
            lock (_sync)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfUnavailable();
                // Must be set before the prompt is written; otherwise the reader would fault the
                // session on the first event of the turn.
                _expectingOutput = true;
            }
            yield return new LlmAgentTurnStartedEvent(ThreadId, turnId);

            cancellationToken.ThrowIfCancellationRequested();
            // Only an IOException becomes a returned reason; other exceptions propagate and the
            // finally block abandons the child.
            var handshakeConflict = await WritePromptAsync(input, cancellationToken).ConfigureAwait(false);
            string? opening = null;
            // The introduction is consumed only when the prompt carrying it reached the child.
            if (introduced && handshakeConflict is null)
            {
                lock (_sync)
                {
                    _introduction = null;
                    opening = _openingNotice;
                    _openingNotice = null;
                }
            }
            if (opening is not null)
                yield return new LlmAgentWarningEvent(ThreadId, turnId, opening);
            cancellationToken.ThrowIfCancellationRequested();

            // A dead input stream faults the session, but the turn still ends with an orderly
            // ProviderFailure completion rather than an exception.
            if (handshakeConflict is not null)
            {
                lock (_sync) { cancellationToken.ThrowIfCancellationRequested(); ThrowIfUnavailable(); FaultAndIdle(handshakeConflict); }
                settled = true;
                cancellationToken.ThrowIfCancellationRequested();
                yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId,
                    LlmAgentCompletionReason.ProviderFailure, handshakeConflict);
                yield break;
            }

            // Reads without waiting when possible. WaitToReadAsync returns false once the reader
            // completes the channel, and a synthesized End then makes the mapper finish the turn
            // as a failure.
            var reader = _lines.Reader;
            while (!mapper.IsComplete)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!reader.TryRead(out var line))
                {
                    if (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                        continue;
                    line = ProcessLine.End;
                }

                IReadOnlyList<LlmAgentEvent> mapped;
                // Mapping happens under the lock because the mapper updates session fields and
                // settles usage.
                lock (_sync)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ThrowIfUnavailable();
                    mapped = mapper.Map(line);
                }
                // Events are yielded outside the lock, with cancellation checked before and after
                // each yield.
                foreach (var item in mapped)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return item;
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            // If the session faulted or was disposed meanwhile, ThrowIfUnavailable throws here and
            // settled stays false, so the finally block abandons the child.
            lock (_sync)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfUnavailable();
                _expectingOutput = false;
                // A mapper failure faults the session; otherwise a clean result returns it to Idle
                // for the next turn.
                if (mapper.FaultReason is { } reason) FaultLocked(reason);
                else if (_state == SessionState.Running) _state = SessionState.Idle;
            }
            settled = true;
        }
        finally
        {
            if (!settled)
                await AbandonAsync().ConfigureAwait(false);
        }
    }

    public Task SteerAsync(
        string turnId, IReadOnlyList<LlmAgentContent> input, IReadOnlyList<LlmMessageAttachment> attachments,
        CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        throw new NotSupportedException("Antigravity CLI does not support steering an active turn.");
    }

    /// <remarks>There is no in-process interrupt; cancel <see cref="RunTurnAsync"/> to abandon a turn.</remarks>
    public Task InterruptAsync(
        string turnId, CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        throw new NotSupportedException(
            "Antigravity CLI has no in-process interrupt. Cancel RunTurnAsync; it closes the local session.");
    }

    /// <summary>
    /// Does not enter an operation. It only rejects calls after retirement has begun and forwards
    /// the observation stream of the resource stub.
    /// </summary>
    public async IAsyncEnumerable<LlmAgentEvent> ObserveAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        _retirement.ThrowIfStopping();
        ThrowIfDisposed();
        await foreach (var item in _resources.ObserveAsync(cancellationToken).ConfigureAwait(false))
            yield return item;
    }

    public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        throw new NotSupportedException("Antigravity CLI does not report its background work; ResourceObservation is Unsupported.");
    }

    /// <summary>
    /// The resource id is validated even though the stub result ignores it.
    /// </summary>
    public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(
        string resourceId, string? cursor, CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
        cancellationToken.ThrowIfCancellationRequested();
        return NoAgentResources.ReadAsync();
    }

    public Task<LlmAgentResourceStopStatus> StopResourceAsync(
        string resourceId, CancellationToken cancellationToken = default)
    {
        using var operation = _retirement.Enter(cancellationToken); ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceId);
        throw new NotSupportedException("Antigravity CLI does not report its background work; ResourceObservation is Unsupported.");
    }

    /// <summary>Opens the child CLI and consumes the conversation identity it reports.</summary>
    private async Task StartProcessAsync(AntigravityLaunch launch, string? conversationId, CancellationToken cancellationToken)
    {
        // The reader receives this operation's token instead of the caller's, so cancelling the
        // open or a turn does not stop the reader directly.
        using var readerOwner = _retirement.Enter(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        var dataFolder = await _dataFolder.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Both streams use line-delimited JSON; the sandbox and slash-command flags are passed on
        // every start.
        var arguments = new List<string>
        {
            "--input-format", "stream-json", "--output-format", "stream-json",
            "--sandbox", "--disable-slash-commands",
        };
        // A model of "auto", matched case-insensitively, is left unnamed so the CLI chooses the
        // model.
        if (launch.ModelId is { } model && !string.Equals(model, "auto", StringComparison.OrdinalIgnoreCase))
        {
            arguments.AddRange(["--model", model]);
        }
        if (launch.Effort is { } effort) arguments.AddRange(["--effort", LlmReasoningEffort.Word(effort)]);
        if (launch.SchemaJson is { } schemaJson)
        {
            // A fresh ID, so the schema lives in its own folder, one per process.
            _schemaDirectory = AntigravityCliLlmClient.CreateWorkingDirectory(dataFolder);
            // The folder is stored in _schemaDirectory so that CloseProcessAsync deletes it along
            // with this child.
            var schemaPath = Path.Combine(_schemaDirectory, "output-schema.json");
            await File.WriteAllTextAsync(schemaPath, schemaJson, cancellationToken).ConfigureAwait(false);
            arguments.AddRange(["--json-schema", schemaPath]);
        }
        // Resuming passes the conversation id; a fresh open omits it and learns the id from the
        // init event.
        if (conversationId is not null) arguments.AddRange(["--conversation", conversationId]);

        // Each child gets its own channel: ReadAsync is its only writer and the current turn or
        // handshake its only reader.
        var lines = Channel.CreateUnbounded<ProcessLine>(
            new UnboundedChannelOptions { SingleWriter = true, SingleReader = true });
        int generation;
        try
        {
            // Starting the child and swapping in its process, channel, generation and reader
            // happen under one lock, so the reader's generation check never sees a half-installed
            // child.
            lock (_sync)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfUnavailable();
                // Host tools, when present, receive their session id and data folder through the
                // child's environment.
                var process = _factory.Start(_executable, arguments, _workingDirectory,
                    _hostTools is { } tools
                        ? new Dictionary<string, string>
                        {
                            ["TALDENIX_HOST_TOOLS_SESSION"] = tools.SessionId,
                            ["TALDENIX_HOST_TOOLS_FOLDER"] = dataFolder,
                        }
                        : new Dictionary<string, string>());
                _process = process;
                _lines = lines;
                generation = ++_generation;
                _accountedSteps.Clear();
                _expectingOutput = true;
                var readerToken = readerOwner.Token;
                // Task.Run gets CancellationToken.None so the reader always starts; it stops on
                // end of stdout, an error, or its own token.
                _reader = Task.Run(() => ReadAsync(process, lines.Writer, generation, readerToken), CancellationToken.None);
            }
        }
        catch (AntigravityCliUnavailableException exception)
        {
            throw new LlmProviderException(
                "Antigravity CLI was not found. Install agy, run it once, and complete Google sign-in.",
                LlmTransport.GoogleAntigravityCli, innerException: exception, providerCode: "antigravity_cli_not_found");
        }

        // The when filter separates the handshake deadline from caller cancellation. A channel
        // completed with nothing written is treated as End.
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        handshake.CancelAfter(HandshakeTimeout);
        ProcessLine first;
        try { first = await lines.Reader.ReadAsync(handshake.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { throw Failure("Antigravity CLI did not report its conversation before the handshake deadline.", "antigravity_cli_handshake_timeout"); }
        catch (ChannelClosedException) { first = ProcessLine.End; }
        cancellationToken.ThrowIfCancellationRequested();
        // A parse failure carries its own LlmProviderException and is thrown as is; an End line,
        // an I/O error or any non-init event becomes a generic invalid-response failure.
        if (first.Event is not AntigravityInit init)
            throw first.Error as LlmProviderException ?? Failure("Antigravity CLI ended its session before reporting a conversation.", "antigravity_cli_invalid_response");
        // A resume id the CLI could not address would leave the session addressless, so reconciliation could not tell its own failure from every other.
        var expected = conversationId ?? _threadId ?? init.ConversationId;
        if (!string.Equals(init.ConversationId, expected, StringComparison.Ordinal))
            throw Failure("Antigravity CLI opened a different conversation than the one requested.", "antigravity_cli_identity_mismatch");

        lock (_sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfUnavailable();
            _expectingOutput = false;
            _threadId = init.ConversationId;
            _launch = launch;
            // Only the first child of a new conversation gets a zero baseline. A resumed
            // conversation has unknown counters, so SettleUsage falls back to ledger usage for its
            // first turn.
            if (conversationId is null && _generation == 1)
            {
                // A fresh conversation's counters start at zero; verifying that fixes its turn deltas.
                _baseline = new(0, 0, 0, 0, 0, false);
                _baselineGeneration = generation;
            }
        }
    }

    /// <summary>Restarts the CLI so a new turn launches under different options; no turn is in flight.</summary>
    private async Task ReopenAsync(AntigravityLaunch launch, CancellationToken cancellationToken)
    {
        // Closing stdin asks the old child to finish. A timeout is reported as a reopen failure,
        // while caller cancellation propagates as cancellation.
        IAntigravityCliSessionProcess? old;
        lock (_sync) old = _process;
        if (old is not null)
        {
            // The wait is bounded so a stuck CLI closes instead of blocking the new turn.
            old.CloseInput();
            using var exit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            exit.CancelAfter(ReopenExitTimeout);
            try { await old.WaitForExitAsync(exit.Token).ConfigureAwait(false); cancellationToken.ThrowIfCancellationRequested(); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            { throw Failure("Antigravity CLI did not exit while its launch options were changed.", "antigravity_cli_reopen_timeout"); }
        }
        // Kills the child even after a clean exit, and awaits the old reader. Any recorded failure
        // is rethrown before the new start.
        await CloseProcessAsync(graceful: false).ConfigureAwait(false);
        ThrowCleanupFailures();
        cancellationToken.ThrowIfCancellationRequested();
        // Reopening always resumes the conversation id learned from the first handshake.
        var conversation = ThreadId;
        await StartProcessAsync(launch, conversation, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>A fault reason when the CLI died while the prompt was being written; null otherwise.</returns>
    private async Task<string?> WritePromptAsync(string prompt, CancellationToken cancellationToken)
    {
        // Reads _process without the lock; this runs inside an admitted turn, and only a reopen
        // within that turn replaces the field.
        var process = _process ?? throw new InvalidOperationException("The session has no process.");
        var line = AntigravityProtocol.WriteUserInput(prompt);
        try
        {
            await process.WriteAsync(line, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return null;
        }
        // A dead child is observed by the reader; only that owns typed termination.
        catch (IOException) { return "The Antigravity CLI closed its input before the turn was sent."; }
    }

    /// <summary>
    /// Per-child loop. A null line means end of stdout and produces a stamped End; blank lines and
    /// unrecognized events are skipped; a parse failure is passed on as an error line and reading
    /// stops.
    /// </summary>
    private async Task ReadAsync(IAntigravityCliSessionProcess process, ChannelWriter<ProcessLine> writer, int generation, CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                while (true)
                {
                    var stdout = await process.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    if (stdout is null) break;
                    cancellationToken.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(stdout)) continue;
                    AntigravityEvent evt;
                    try
                    {
                        evt = AntigravityProtocol.Parse(stdout);
                    }
                    catch (LlmProviderException exception)
                    {
                        WriteProcessLine(new(generation, null, exception));
                        return;
                    }
                    if (evt is AntigravityUnrecognizedEvent) continue;
                    // The staleness check and the write share the lock, so a line is never queued
                    // after a newer generation has taken over.
                    lock (_sync)
                    {
                        if (_state == SessionState.Disposed || generation != _generation) return;
                        // Unexpected output faults the session, but the event is still queued so
                        // the next admission sees it in the channel.
                        if (!_expectingOutput && generation == _generation && _state is SessionState.Idle or SessionState.Running)
                            FaultLocked("The Antigravity CLI produced output while no turn was active.");
                        writer.TryWrite(new(generation, evt, null));
                    }
                }
                WriteProcessLine(ProcessLine.End with { Generation = generation });
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
            {
                lock (_sync)
                {
                    // Our own shutdown kills the child and ends both streams; only other loss is fatal.
                    if (exception is not OperationCanceledException && _process is not null && generation == _generation)
                        RecordCleanupFailure(exception);
                }
                // The error line is passed on in every case, and WriteProcessLine drops it when
                // the reader was cancelled, the session disposed, or the child replaced.
                WriteProcessLine(new(generation, null, exception));
            }
        }
        finally
        {
            // Always completes the channel so a waiting turn or handshake wakes up and sees the
            // end.
            writer.TryComplete();
        }

        void WriteProcessLine(ProcessLine line)
        {
            lock (_sync)
                if (!cancellationToken.IsCancellationRequested && _state != SessionState.Disposed && generation == _generation)
                    writer.TryWrite(line);
        }
    }

    /// <summary>Abandons the CLI process of an admitted turn whose outcome became unknown.</summary>
    private async Task AbandonAsync()
    {
        // Faulting comes before the kill, so the reader's reaction to the killed child cannot
        // report a different first reason.
        lock (_sync)
        {
            _expectingOutput = false;
            FaultLocked("The previous turn was cancelled or abandoned; its outcome is unknown. Resume the conversation.");
        }
        // Cleanup failures are only recorded here; they surface later through
        // ThrowCleanupFailures.
        await CloseProcessAsync(graceful: false).ConfigureAwait(false);
    }

    /// <summary>Settles an admitted turn as failed and faults the session.</summary>
    private void FaultAndIdle(string reason)
    {
        lock (_sync)
        {
            _expectingOutput = false;
            FaultLocked(reason);
        }
    }

    /// <summary>Settles a turn's cumulative counters into its portable usage; every switch yields a fresh total.</summary>
    private (LlmUsage? Usage, string? Warning) SettleUsage(int generation, AntigravityUsage? cumulative, AntigravityStepLedger ledger)
    {
        var settled = ledger.Usage;
        lock (_sync)
        {
            var baseline = _baselineGeneration == generation ? _baseline : null;
            if (cumulative is null or { Invalid: true })
            {
                _baseline = null;
                return (settled, cumulative is { Invalid: true } ? "Antigravity CLI reported invalid usage counters; the turn total is unavailable." : null);
            }
            // The new counters become the baseline before the subtraction, so the next turn
            // measures from here even when this one had none.
            _baseline = cumulative;
            _baselineGeneration = generation;
            if (baseline is null) return (settled, null);
            var inputTokens = Difference(cumulative.InputTokens, baseline.InputTokens, out var inputDecreased);
            var outputTokens = Difference(cumulative.OutputTokens, baseline.OutputTokens, out var outputDecreased);
            var totalTokens = Difference(cumulative.TotalTokens, baseline.TotalTokens, out var totalDecreased);
            // Any decrease discards the baseline and the usage altogether, because the counters
            // can no longer be related to earlier turns.
            if (inputDecreased || outputDecreased || totalDecreased)
            {
                _baseline = null;
                return (null, "Antigravity CLI usage counters decreased; the turn total is unavailable.");
            }

            // When both sides lack every counter, the ledger's step usage is used instead of an
            // empty usage.
            return inputTokens is null && outputTokens is null && totalTokens is null
                ? (settled, null)
                : (new LlmUsage(inputTokens, outputTokens, totalTokens), null);
        }
    }

    /// <summary>Returns a CLI counter's growth, or null when it is missing, decreased, or beyond the portable range.</summary>
    private static int? Difference(long? current, long? baseline, out bool decreased)
    {
        // The lifted comparison is false when either side is null, so only a real decrease sets
        // the flag: current 5 against baseline 7 yields null with decreased true.
        decreased = current < baseline;
        if (current is null || baseline is null || decreased) return null;
        var value = current.Value - baseline.Value;
        // Growth above int.MaxValue, such as 3000000000 tokens, yields null without marking a
        // decrease.
        return value is <= int.MaxValue ? (int)value : null;
    }

    private async Task CloseProcessAsync(bool graceful)
    {
        IAntigravityCliSessionProcess? process;
        Task reader;
        string? schemaDirectory;
        // Fields are detached under the lock, so a second call finds nothing to close and later
        // turns cannot see a half-closed child.
        lock (_sync)
        {
            process = _process;
            _process = null;
            reader = _reader;
            _reader = Task.CompletedTask;
            schemaDirectory = _schemaDirectory;
            _schemaDirectory = null;
        }
        if (process is not null)
        {
            // A forced close kills the child before disposal so the reader's pending read ends. A
            // graceful close relies on DisposeAsync alone.
            if (!graceful)
            {
                try { await process.KillAsync().ConfigureAwait(false); }
                catch (Exception exception) { RecordCleanupFailure(exception); }
            }
            try { await process.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { RecordCleanupFailure(exception); }
            // Awaiting the reader ensures it finished writing before the caller continues, for
            // example before a reopen installs a new generation.
            try { await reader.ConfigureAwait(false); }
            catch (Exception exception) { RecordCleanupFailure(exception); }
        }
        if (schemaDirectory is not null)
        {
            try { CliInfrastructure.DeleteWorkingDirectory(schemaDirectory); }
            catch (Exception exception) { RecordCleanupFailure(exception); }
        }
    }

    private void RecordCleanupFailure(Exception error)
    {
        lock (_sync) _cleanupFailures.Add(error);
        // A termination exception also faults the session, so the child's exit reason appears in
        // later errors.
        if (error is CliProcessTerminationException termination) FaultForTermination(termination);
    }

    private void ThrowCleanupFailures()
    {
        Exception[] failures;
        lock (_sync) failures = [.. _cleanupFailures];
        // A single failure is rethrown with its original stack; several are aggregated; none is a
        // no-op.
        if (failures.Length == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Length > 1) throw new AggregateException(failures);
    }

    private void FaultForTermination(CliProcessTerminationException exception)
    {
        lock (_sync)
        {
            if (_state == SessionState.Faulted)
            {
                // An already faulted session keeps its first reason and gains the termination
                // message once, unless that message is already part of the reason.
                if (_fault?.Contains(exception.Message, StringComparison.Ordinal) != true) _fault += " " + exception.Message;
            }
            else FaultLocked(exception.Message);
        }
    }

    /// <summary>The single fault policy; the first fault is the one reported.</summary>
    private void FaultLocked(string reason)
    {
        // Callers hold _sync. Faulted and Disposed are left unchanged, so later reasons are
        // ignored.
        if (_state is SessionState.Idle or SessionState.Running)
        {
            _state = SessionState.Faulted;
            _fault = reason;
        }
    }

    /// <summary>
    /// Callers hold _sync. A faulted session reports its stored reason with every rejected call.
    /// </summary>
    private void ThrowIfUnavailable()
    {
        ObjectDisposedException.ThrowIf(_state == SessionState.Disposed, this);
        if (_state == SessionState.Faulted)
            throw new InvalidOperationException($"The Antigravity session is no longer usable. {_fault}");
    }

    /// <summary>
    /// Takes the lock itself for public entry points, and checks only disposal, so a faulted
    /// session still answers these calls.
    /// </summary>
    private void ThrowIfDisposed()
    {
        using (_sync.EnterScope())
            ObjectDisposedException.ThrowIf(_state == SessionState.Disposed, this);
    }

    private static LlmProviderException Failure(string message, string code) =>
        new(message, LlmTransport.GoogleAntigravityCli, providerCode: code);

    /// <summary>
    /// Disposed is set under the lock, so the reader drops further lines and FaultLocked stops
    /// changing the state. A running turn throws ObjectDisposedException at its next availability
    /// check.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        using (_sync.EnterScope())
        {
            _state = SessionState.Disposed; _expectingOutput = false; _resources.Dispose();
            return new ValueTask(_retirement.RetireAsync(RetireSessionAsync));
        }
    }

    /// <summary>Stops the CLI child and host-tool listener, aggregating independent failures.</summary>
    private async Task RetireSessionAsync()
    {
        // A graceful close does not kill the child. Host tools are disposed even when closing
        // throws, and the collected failures are rethrown last.
        try { await CloseProcessAsync(graceful: true).ConfigureAwait(false); }
        finally { if (_hostTools is not null) await _hostTools.DisposeAsync().ConfigureAwait(false); }
        ThrowCleanupFailures();
    }

    /// <summary>
    /// Validates the request, derives the launch options, and flattens input items and attachments
    /// into one prompt string.
    /// </summary>
    private (AntigravityLaunch Launch, string Input, JsonElement? Schema, bool Introduced) Admit(LlmAgentTurnRequest request)
    {
        ArgumentNullException.ThrowIfNull(request.Input);
        ArgumentNullException.ThrowIfNull(request.Attachments);
        // An explicit model must be non-blank; a null model falls back to the defaults.
        if (request.ModelId is not null) ArgumentException.ThrowIfNullOrWhiteSpace(request.ModelId, nameof(request));
        if (request.OutputSchema is { ValueKind: not JsonValueKind.Object })
            throw new ArgumentException("An output schema must be a JSON object.", nameof(request));

        var launch = new AntigravityLaunch(
            request.ModelId ?? _defaults.ModelId,
            request.ReasoningLevel ?? _defaults.Effort,
            request.OutputSchema?.GetRawText());
        var capabilities = AntigravityCliLlmClient.ResolveCapabilities(_connection, launch.ModelId);
        // The effort is mapped for the chosen model, so launches compare equal when two requested
        // levels map to the same value.
        launch = launch with { Effort = AntigravityCliLlmClient.MapReasoning(_connection, launch.ModelId, launch.Effort) };
        // Attachments go through the chat normalizer as a single synthetic user message, and only
        // that message's resulting content is kept.
        var normalizedAttachments = LlmRequestNormalizer.Normalize(_connection, new LlmChatRequest
        {
            ModelId = launch.ModelId ?? string.Empty,
            Messages = [new("user", string.Empty) { Attachments = request.Attachments }],
        }, capabilities).Messages[0].Content;

        var input = new StringBuilder();
        foreach (var item in request.Input)
        {
            if (input.Length > 0) input.Append('\n');
            // Text is copied verbatim, images become a bracketed text reference to their URL, and
            // any other content type is rejected.
            input.Append(item switch
            {
                LlmAgentTextContent text => text.Text,
                LlmAgentImageContent image => "[Image: " + image.ImageUrl + "]",
                _ => throw new NotSupportedException("Antigravity CLI does not accept " + item.GetType().Name + " input."),
            });
        }
        if (normalizedAttachments.Length > 0)
        {
            if (input.Length > 0) input.Append('\n');
            input.Append(normalizedAttachments);
        }
        string? introduction;
        lock (_sync) introduction = _introduction;
        // With no input, a pending introduction alone becomes the prompt, and the turn's
        // instructions are dropped.
        if (input.Length == 0) return (launch, introduction ?? string.Empty, request.OutputSchema, introduction is not null);
        var message = new StringBuilder();
        // Example: introduction A, instructions B and input C give A, a blank line, the
        // instructions header with B, a blank line, then C.
        if (introduction is not null) message.Append(introduction).Append("\n\n");
        if (!string.IsNullOrEmpty(request.Instructions)) message.Append("Instructions for this turn:\n").Append(request.Instructions).Append("\n\n");
        message.Append(input);
        return (launch, message.ToString(), request.OutputSchema, introduction is not null);
    }

    /// <summary>
    /// One mapper serves one turn and captures the generation current at its creation. Map handles
    /// one line and sets IsComplete on a result or a failure, and FaultReason on a failure.
    /// </summary>
    private sealed class TurnMapper
    {
        private readonly AntigravityAgentSession _session;
        private readonly string _turnId;
        private readonly JsonElement? _schema;
        private readonly JsonElement? _requestedSchema;
        private readonly int _generation;
        private readonly AntigravityStepLedger _ledger;
        private readonly UsageDeltas _deltas;
        /// <summary>
        /// Step indexes already announced as activity or as tool starts; steps repeat while they
        /// progress.
        /// </summary>
        private readonly HashSet<int> _announced = [];
        private readonly HashSet<int> _toolsStarted = [];
        /// <summary>
        /// Steps before this turn's user_input step are rejected as work belonging to no turn.
        /// </summary>
        private bool _inputSeen;
        public bool IsComplete { get; private set; }
        public string? FaultReason { get; private set; }

        public TurnMapper(AntigravityAgentSession session, string turnId, JsonElement? schema, JsonElement? requestedSchema, bool usageDeltas)
        {
            _session = session;
            _turnId = turnId;
            _schema = schema;
            _requestedSchema = requestedSchema;
            _ledger = new(_session._generation, _session._accountedSteps);
            _deltas = new(usageDeltas);
            _generation = session._generation;
        }

        private string ThreadId => _session.ThreadId;

        /// <summary>
        /// An error line, an End line or a second init event ends the turn and faults the session.
        /// InvalidDataException raised while mapping a step or result does the same.
        /// </summary>
        public List<LlmAgentEvent> Map(ProcessLine line)
        {
            if (line.Error is not null) return Fail("Antigravity CLI returned malformed or unreadable output.", fault: true);
            if (line.IsEnd) return Fail("Antigravity CLI exited before reporting the turn result.", fault: true);
            try
            {
                return line.Event switch
                {
                    AntigravityStep step => MapStep(step),
                    AntigravityResult result => MapResult(result),
                    _ => Fail("Antigravity CLI reported a second handshake during a turn.", fault: true),
                };
            }
            catch (InvalidDataException exception)
            {
                return Fail(exception.Message, fault: true);
            }
        }

        private List<LlmAgentEvent> MapStep(AntigravityStep step)
        {
            if (step.ConversationId is not null && !string.Equals(step.ConversationId, ThreadId, StringComparison.Ordinal))
                throw new InvalidDataException("Antigravity CLI reported a step for a different conversation.");
            // When the ledger does not record the step, no activity is emitted, only a usage
            // update, and only once this turn's input has been seen.
            if (!_ledger.Record(step))
            {
                var retained = new List<LlmAgentEvent>();
                if (_inputSeen) ObserveUsage(retained);
                return retained;
            }
            if (string.Equals(step.StepType, "user_input", StringComparison.Ordinal)) { _inputSeen = true; return []; }
            if (!_inputSeen) throw new InvalidDataException("Antigravity CLI reported work before this turn's input.");
            var events = new List<LlmAgentEvent>();
            ObserveUsage(events);
            // The item id joins generation and step index, for example 2:7, so indexes from a
            // restarted child do not collide.
            var identity = $"{_generation}:{step.StepIndex}";
            if (_announced.Add(step.StepIndex))
                events.Add(new LlmAgentActivityEvent(ThreadId, _turnId, identity, "Model activity: " + step.StepType.Replace('_', ' ')));
            // A finished checkpoint step is reported as a compaction carrying that step's
            // normalized usage.
            if (step.IsDone && string.Equals(step.StepType, "checkpoint", StringComparison.Ordinal))
                events.Add(new LlmAgentCompactedEvent(ThreadId, _turnId, identity, 0, null,
                    AntigravityStepLedger.Normalize(step.Usage)));
            if (string.Equals(step.StepType, "agent_response", StringComparison.Ordinal))
            {
                if (step.IsDone)
                {
                    var usage = AntigravityStepLedger.Normalize(step.Usage);
                    // Only finished responses that report input tokens count toward the first and
                    // last step usage.
                    if (usage?.InputTokens is not null)
                    {
                        _session._firstStepUsage ??= usage;
                        _session._lastStepUsage = usage;
                    }
                }
                // With a schema, text deltas are suppressed because the result's structured output
                // becomes the message.
                if (_schema is null && !string.IsNullOrEmpty(step.TextDelta))
                    events.Add(new LlmAgentTextDeltaEvent(ThreadId, _turnId, identity, step.TextDelta));
            }
            else if (step.Tool is not null && _session._hostTools is { } tools && AntigravityHostTools.IsHostCall(step.Tool))
            {
                var started = tools.Started(ThreadId, _turnId, identity, step.Tool);
                // A start event is emitted once per step index and only while the step is
                // unfinished; a step first seen as finished yields just its completion.
                if (_toolsStarted.Add(step.StepIndex) && !step.IsDone) events.Add(started);
                if (step.IsDone)
                {
                    var did_fail = step.Tool.ErrorMessage is not null;
                    // The host tools' own completion is preferred; otherwise one is derived from
                    // the start event. An error message takes precedence over output, and output
                    // is null when both are missing.
                    events.Add(tools.Completed(step.StepIndex) ?? started with
                    {
                        Success = !did_fail,
                        Status = did_fail ? "failed" : "completed",
                        Output = step.Tool.Output is null && step.Tool.ErrorMessage is null
                            ? null : LlmToolOutput.FromText(step.Tool.ErrorMessage ?? step.Tool.Output, did_fail),
                    });
                }
            }
            else if (step.Tool is { } tool)
            {
                if (_toolsStarted.Add(step.StepIndex) && !step.IsDone)
                    events.Add(new LlmAgentToolEvent(ThreadId, _turnId, identity, null, tool.Name, tool.Parameters, null, "inProgress", null));
                if (step.IsDone)
                {
                    var did_fail = tool.ErrorMessage is not null;
                    events.Add(new LlmAgentToolEvent(ThreadId, _turnId, identity, null, tool.Name,
                        tool.Parameters, !did_fail,
                        did_fail ? "failed" : "completed", step.Tool.Output is null && step.Tool.ErrorMessage is null ? null
                            : LlmToolOutput.FromText(step.Tool.ErrorMessage ?? step.Tool.Output, did_fail)));
                }
            }
            return events;
        }

        private void ObserveUsage(List<LlmAgentEvent> events)
        {
            var update = _deltas.Next(_ledger.Usage);
            if (update is null) return;
            // The cumulative usage is passed for both usage arguments of the event.
            events.Add(new LlmAgentUsageEvent(ThreadId, _turnId, $"{_generation}:{_turnId}", update.Cumulative, update.Cumulative));
        }

        private List<LlmAgentEvent> MapResult(AntigravityResult result)
        {
            if (result.ConversationId is not null && !string.Equals(result.ConversationId, ThreadId, StringComparison.Ordinal))
                throw new InvalidDataException("Antigravity CLI reported a result for a different conversation.");
            // Set first, so even a result that fails schema validation ends the turn; those
            // failures set no FaultReason, and the session returns to Idle.
            IsComplete = true;
            var events = new List<LlmAgentEvent>();
            var (usage, warning) = _session.SettleUsage(_generation, result.Usage, _ledger);
            if (warning is not null) events.Add(new LlmAgentWarningEvent(ThreadId, _turnId, warning));
            // A usage event is always emitted, even when the settled usage is null.
            events.Add(new LlmAgentUsageEvent(ThreadId, _turnId, $"{_generation}:{_turnId}", usage, usage));
            var itemId = $"{_generation}:{_turnId}:response";
            // Any status not listed is treated as an interruption, with the raw status in the
            // detail.
            var (reason, detail) = result.Status switch
            {
                "SUCCESS" => (LlmAgentCompletionReason.Completed, null),
                "ERROR" or "INVALID" => (LlmAgentCompletionReason.ProviderFailure, "Antigravity CLI reported a provider error."),
                "CANCELED" or "INTERRUPTED" => (LlmAgentCompletionReason.Interruption, "Antigravity CLI reported the turn as interrupted."),
                _ => (LlmAgentCompletionReason.Interruption, "Antigravity CLI returned terminal status '" + result.Status + "'."),
            };
            if (reason != LlmAgentCompletionReason.Completed && result.Error is not null) detail += " CLI detail: " + result.Error;
            // A full, schema-conforming result is portable even when Auto produced no native chunk.
            if (reason == LlmAgentCompletionReason.Completed && _schema is not null)
            {
                var structured = result.StructuredOutput?.GetRawText();
                // The raw structured output is validated against the requested schema. Missing or
                // invalid output ends the turn as a provider failure, with no message event.
                if (structured is null || !StructuredOutput.Validate(structured, new LlmStructuredOutputRequest { Name = "output", Schema = _requestedSchema!.Value }, LlmStructuredOutputEnforcement.ProviderJsonSchema).IsValid)
                {
                    events.Add(new LlmAgentTurnCompletedEvent(ThreadId, _turnId, LlmAgentCompletionReason.ProviderFailure, "Antigravity CLI returned no valid structured output for the requested schema."));
                    return events;
                }
                events.Add(new LlmAgentStructuredOutputSnapshotEvent(
                    ThreadId, _turnId, itemId, result.StructuredOutput!.Value));
                events.Add(new LlmAgentMessageCompletedEvent(ThreadId, _turnId, itemId, structured));
            }
            else if (reason == LlmAgentCompletionReason.Completed && result.Response.Length > 0)
                events.Add(new LlmAgentMessageCompletedEvent(ThreadId, _turnId, itemId, result.Response));
            events.Add(new LlmAgentTurnCompletedEvent(ThreadId, _turnId, reason, detail));
            return events;
        }

        /// <summary>
        /// Every caller in this class passes fault as true, so each failure here also faults the
        /// session.
        /// </summary>
        private List<LlmAgentEvent> Fail(string reason, bool fault)
        {
            IsComplete = true;
            if (fault) FaultReason = reason;
            return [new LlmAgentTurnCompletedEvent(ThreadId, _turnId, LlmAgentCompletionReason.ProviderFailure, reason)];
        }
    }
}
