using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Connect.LLM.Internal;

/// <summary>
/// The managed agent loop behind <see cref="ManagedLlmAgentClient{TClient}"/>: the session keeps the
/// conversation as context entries, streams one model step at a time through the provider service,
/// runs (or hands back) the client tool calls a step asks for, and steps again until the model
/// answers without calls, the turn is interrupted, or the iteration limit is reached.
/// </summary>
internal sealed class ManagedAgentSession : ILlmAgentSession
{
    private readonly string _connectionId;
    private readonly LlmConnection _connection;
    private readonly LlmAgentSessionOptions _options;
    private readonly IReadOnlyList<LlmModel> _catalog;
    private readonly ILlmContextEstimator _estimator;
    private readonly Func<LlmChatRequest, CancellationToken, IAsyncEnumerable<LlmStreamEvent>> _stream;
    private readonly Func<string, LlmProviderCapabilities> _capabilities;
    private readonly LearnedModelContext _learned;
    private readonly ILlmProviderCompaction? _compaction;
    private readonly ILlmStepRetryPolicy _retry;
    private readonly IReadOnlyList<LlmHostedTool> _hostedTools;
    private readonly IReadOnlyList<LlmClientToolDefinition> _tools;
    private readonly string _scope;
    private readonly NoAgentResources _resources = new(LlmAgentResourceStopStatus.Unsupported);
    private readonly SemaphoreSlim _turnGate = new(1, 1);
    private readonly ConcurrentQueue<LlmChatMessage> _steers = new();
    private readonly Lock _gate = new();
    private LlmAgentContext _context;
    private (string TurnId, CancellationTokenSource Interrupt)? _running;
    private (string TurnId, string PauseId, TurnRecord Record, LlmAgentTurnRequest Request, int Steps)? _paused;

    private ManagedAgentSession(
        string connectionId, LlmConnection connection, LlmAgentSessionOptions options, IReadOnlyList<LlmModel> catalog,
        ILlmContextEstimator estimator, Func<LlmChatRequest, CancellationToken, IAsyncEnumerable<LlmStreamEvent>> stream,
        Func<string, LlmProviderCapabilities> capabilities, LearnedModelContext learned, ILlmProviderCompaction? compaction,
        ILlmStepRetryPolicy? retry, ILlmSessionHostedTools? sessionHostedTools, LlmAgentContext context)
    {
        _connectionId = connectionId;
        _connection = connection;
        _catalog = catalog;
        _estimator = estimator;
        _stream = stream;
        _capabilities = capabilities;
        _learned = learned;
        _compaction = compaction;
        _retry = retry ?? DefaultStepRetryPolicy.Instance;
        _context = context;
        _scope = ProviderContinuationStateCodec.Scope(connection);
        _options = options with
        {
            ExecutionOptions = ManagedAgentPolicy.Normalize(options.ExecutionOptions ?? new(), Model(options.ModelId)!),
        };
        _hostedTools = options.HostedTools.Count > 0 ? options.HostedTools : sessionHostedTools?.SessionHostedTools ?? [];
        _tools = [.. ClientTools.Functions(options.Tools).Select(tool => (LlmClientToolDefinition)new LlmToolDefinition
        {
            Name = tool.Name,
            Description = tool.Description,
            InputSchema = tool.InputSchema,
        })];
        ThreadId = string.IsNullOrEmpty(options.ThreadId) ? Guid.NewGuid().ToString("N") : options.ThreadId;
        SessionId = options.SessionId;
    }

    internal static Task<ILlmAgentSession> CreateAsync<TClient>(
        string connectionId,
        LlmConnection connection,
        LlmAgentSessionOptions options,
        IReadOnlyList<LlmModel> catalog,
        TClient client,
        Func<LlmChatRequest, CancellationToken, IAsyncEnumerable<LlmStreamEvent>> stream,
        Func<string, LlmProviderCapabilities> capabilities,
        LearnedModelContext learned,
        Action fence,
        ILlmProviderCompaction? compaction,
        ILlmStepRetryPolicy? retry,
        ILlmSessionHostedTools? sessionHostedTools,
        CancellationToken cancellationToken)
        where TClient : ILlmClient, ILlmContextEstimator
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A supplied context is checked and copied, so the caller's later changes do not reach it.
        var context = options.Context is { } supplied ? ManagedAgentContext.ValidatePortable(supplied) : new LlmAgentContext();
        fence();
        return Task.FromResult<ILlmAgentSession>(new ManagedAgentSession(
            connectionId, connection, options, catalog, client, stream, capabilities, learned,
            compaction, retry, sessionHostedTools, context));
    }

    /// <summary>
    /// The user message a turn request becomes: its text parts joined by line breaks, its images
    /// (data URLs) and attachments as message attachments.
    /// </summary>
    internal static LlmChatMessage UserMessage(LlmAgentTurnRequest request)
    {
        var text = new List<string>();
        var attachments = new List<LlmMessageAttachment>(request.Attachments);
        foreach (var content in request.Input)
        {
            switch (content)
            {
                case LlmAgentTextContent part:
                    text.Add(part.Text);
                    break;
                case LlmAgentImageContent image:
                    attachments.Add(ImageAttachment(image.ImageUrl));
                    break;
                default:
                    throw new NotSupportedException($"Agent input of type {content?.GetType().Name} is not supported.");
            }
        }
        return new LlmChatMessage("user", string.Join('\n', text)) { Attachments = attachments };
    }

    private static LlmAttachment ImageAttachment(string url)
    {
        // data:<media type>;base64,<data>
        const string prefix = "data:";
        var comma = url.IndexOf(',');
        if (!url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || comma < 0 ||
            !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("A managed agent session takes input images as base64 data URLs.");
        var mediaType = url[prefix.Length..(comma - ";base64".Length)];
        return new LlmAttachment
        {
            Kind = LlmBinaryKind.Image,
            MediaType = mediaType,
            FileName = "image" + (mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? "." + mediaType[6..] : string.Empty),
            Data = Convert.FromBase64String(url[(comma + 1)..]),
        };
    }

    public string ThreadId { get; }

    public string? SessionId { get; }

    public LlmCompactionResponsibility CompactionResponsibility =>
        _compaction?.CompactsProviderSide(_connection, _options.ModelId) == true
            ? LlmCompactionResponsibility.Provider
            : LlmCompactionResponsibility.Host;

    public Task<LlmAgentCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(ClientTools.ManagedCapabilities(_capabilities(_options.ModelId)));

    public async Task<LlmRequestAccounting> MeasureContextAsync(LlmAgentContext proposedContext, CancellationToken cancellationToken = default)
    {
        var context = ManagedAgentContext.ValidatePortable(proposedContext);
        var estimate = await EstimateAsync(context.Entries, null, cancellationToken).ConfigureAwait(false);
        return ManagedAgentPolicy.Account(_options.ModelId, estimate, _options.ExecutionOptions.ContextPolicy,
            Model(_options.ModelId), _learned.Limit(_connectionId, _connection, _options.ModelId));
    }

    public async Task<LlmAgentContextStatus> GetContextStatusAsync(LlmAgentTurnRequest? prospectiveTurn = null, CancellationToken cancellationToken = default)
    {
        var context = Snapshot();
        var estimate = await EstimateAsync(context.Entries, prospectiveTurn, cancellationToken).ConfigureAwait(false);
        var modelId = prospectiveTurn?.ModelId ?? _options.ModelId;
        return ManagedAgentPolicy.Status(modelId, context.Revision, estimate, _options.ExecutionOptions.ContextPolicy,
            Model(modelId), _learned.Limit(_connectionId, _connection, modelId));
    }

    public Task<LlmAgentContext> CaptureContextAsync(LlmAgentContextCaptureOptions? options = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(ManagedAgentContext.Copy(Snapshot(), options?.IncludeAttachmentData ?? false));

    public Task ReplaceContextAsync(LlmAgentContext context, long expectedRevision, CancellationToken cancellationToken = default)
    {
        var replacement = ManagedAgentContext.ValidatePortable(context);
        lock (_gate)
        {
            if (_running is not null)
                throw new InvalidOperationException("The context cannot be replaced while a turn is running.");
            Replace(replacement, expectedRevision);
        }
        return Task.CompletedTask;
    }

    public async Task<LlmAgentCompactedEvent?> CompactNowAsync(CancellationToken cancellationToken = default)
    {
        var context = Snapshot();
        var model = Model(_options.ModelId);
        var limits = CompactionLimits.For(model?.MaxContextTokens, _learned.Limit(_connectionId, _connection, _options.ModelId),
            model?.MaxOutputTokens, _options.ExecutionOptions.ContextPolicy)
            ?? throw new InvalidOperationException("The model's context window is unknown, so there is no compaction target.");
        var compactor = new ConversationCompactor(
            async (candidate, token) => (await EstimateAsync(candidate.Entries, null, token).ConfigureAwait(false))?.Tokens ?? 0,
            SideRequestAsync,
            async (text, token) => (await EstimateAsync([new LlmAgentContextEntry("text", "text", new LlmChatMessage("user", text))], null, token).ConfigureAwait(false))?.Tokens,
            null);
        var requestId = Guid.NewGuid().ToString("N");
        var result = await compactor.CompactAsync(context, _options.ModelId, string.Empty, new HashSet<string>(),
            limits, static (_, _) => ValueTask.CompletedTask, cancellationToken).ConfigureAwait(false);
        // As the CLI agents' manual compaction: a pass that changed nothing is no compaction, and the session says so.
        if (!result.Changed) return null;
        long revision;
        lock (_gate)
        {
            Replace(result.Context, context.Revision);
            revision = _context.Revision;
        }
        return result.ToEvent(ThreadId, string.Empty, requestId, revision, false);
    }

    public IAsyncEnumerable<LlmAgentEvent> RunTurnAsync(LlmAgentTurnRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        request = ClientTools.Snapshot(request);
        var turnId = Guid.NewGuid().ToString("N");
        return TurnAsync(turnId, request, null, 0, cancellationToken);
    }

    public IAsyncEnumerable<LlmAgentEvent> ContinueTurnAsync(LlmAgentTurnContinuation continuation, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(continuation);
        (string TurnId, string PauseId, TurnRecord Record, LlmAgentTurnRequest Request, int Steps) paused;
        lock (_gate)
        {
            // Only the pause this session handed out can be continued, and only once.
            if (_paused is not { } current || current.TurnId != continuation.TurnId || current.PauseId != continuation.PauseId)
                throw new InvalidOperationException("The turn has no pause with that id.");
            // The host's replacement carries the tool results it produced for the returned requests.
            Replace(ManagedAgentContext.ValidatePortable(continuation.ReplacementContext), continuation.ExpectedContextRevision);
            paused = current;
            _paused = null;
        }
        return TurnAsync(paused.TurnId, paused.Request, paused.Record, paused.Steps, cancellationToken, continuation.PauseId);
    }

    private async IAsyncEnumerable<LlmAgentEvent> TurnAsync(
        string turnId, LlmAgentTurnRequest request, TurnRecord? resumed, int steps,
        [EnumeratorCancellation] CancellationToken cancellationToken, string? pauseId = null)
    {
        if (!await _turnGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("A turn is already running in this session.");
        using var interrupt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate) _running = (turnId, interrupt);
        try
        {
            var record = resumed ?? new TurnRecord(turnId, true);
            if (resumed is null)
            {
                yield return new LlmAgentTurnStartedEvent(ThreadId, turnId);
                Upsert([new LlmAgentContextEntry(record.InputId, turnId, UserMessage(request))]);
            }
            else
            {
                yield return new LlmAgentTurnContinuedEvent(ThreadId, turnId, pauseId!);
            }

            var modelId = request.ModelId ?? _options.ModelId;
            var retries = new Dictionary<LlmStepRetryKind, int>();
            while (true)
            {
                if (steps++ >= _options.ExecutionOptions.MaxModelIterations)
                {
                    yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, LlmAgentCompletionReason.IterationLimit);
                    yield break;
                }
                // Input steered into the running turn joins the history before the next step.
                while (_steers.TryDequeue(out var steer))
                    Upsert([new LlmAgentContextEntry(record.Steer(), turnId, steer)]);

                var itemId = Guid.NewGuid().ToString("N");
                LlmChatResult? result = null;
                Exception? failure = null;
                var exposed = false;
                await using (var step = _stream(Request(modelId, request), interrupt.Token).GetAsyncEnumerator(interrupt.Token))
                {
                    while (true)
                    {
                        LlmStreamEvent item;
                        try
                        {
                            if (!await step.MoveNextAsync().ConfigureAwait(false)) break;
                            item = step.Current;
                        }
                        catch (Exception error)
                        {
                            failure = error;
                            break;
                        }
                        switch (item)
                        {
                            case LlmTextDeltaEvent delta:
                                exposed = true;
                                yield return new LlmAgentTextDeltaEvent(ThreadId, turnId, itemId, delta.Delta);
                                break;
                            case LlmReasoningDeltaEvent reasoning:
                                yield return new LlmAgentReasoningDeltaEvent(ThreadId, turnId, itemId, reasoning.Delta, reasoning.IsSummary);
                                break;
                            case LlmChatCompletionEvent completion:
                                result = completion.Result;
                                break;
                        }
                    }
                }

                if (failure is not null)
                {
                    if (failure is OperationCanceledException && interrupt.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                    {
                        record.Close();
                        yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, LlmAgentCompletionReason.Interruption);
                        yield break;
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    var retry = _retry.Decide(failure, new LlmStepRetryContext(retries, exposed, false));
                    if (retry is null)
                    {
                        yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, LlmAgentCompletionReason.ProviderFailure, failure.Message);
                        yield break;
                    }
                    retries[retry.Kind] = retries.GetValueOrDefault(retry.Kind) + 1;
                    steps--;
                    await Task.Delay(retry.Delay, interrupt.Token).ConfigureAwait(false);
                    continue;
                }
                if (result is null)
                {
                    yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, LlmAgentCompletionReason.ProviderFailure, "The provider stream ended without a completion.");
                    yield break;
                }

                if (result.Text.Length > 0)
                {
                    var message = new LlmAgentMessageCompletedEvent(ThreadId, turnId, itemId, result.Text);
                    Upsert(record.Apply(message));
                    yield return message;
                }

                var calls = result.ToolCalls.OfType<LlmToolCall>().ToArray();
                if (calls.Length == 0)
                {
                    record.Close();
                    yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, Reason(result.Status));
                    yield break;
                }

                foreach (var call in calls)
                {
                    var started = new LlmAgentToolEvent(ThreadId, turnId, call.Id, null, call.Name, Arguments(call), null, "inProgress", null);
                    Upsert(record.Apply(started));
                    yield return started;
                }

                if (_options.ToolHandling == LlmAgentToolHandling.ReturnRequests)
                {
                    // The host runs the calls and continues the turn with a context holding their results.
                    var pause = Guid.NewGuid().ToString("N");
                    lock (_gate) _paused = (turnId, pause, record, request, steps);
                    yield return new LlmAgentTurnCompletedEvent(ThreadId, turnId, LlmAgentCompletionReason.ToolRequests);
                    yield break;
                }

                foreach (var call in calls)
                {
                    var output = await RunToolAsync(turnId, call, interrupt.Token).ConfigureAwait(false);
                    var finished = new LlmAgentToolEvent(ThreadId, turnId, call.Id, null, call.Name, Arguments(call), !output.IsError, "completed", output);
                    Upsert(record.Apply(finished));
                    yield return finished;
                }
            }
        }
        finally
        {
            lock (_gate) _running = null;
            _turnGate.Release();
        }
    }

    private async Task<LlmToolOutput> RunToolAsync(string turnId, LlmToolCall call, CancellationToken cancellationToken)
    {
        if (_options.ToolHandler is not { } handler)
            return LlmToolOutput.FromText(ClientTools.NoHandler(call.Name), true);
        try
        {
            return await handler(new LlmAgentToolCall(ThreadId, turnId, call.Id, null, call.Name, Arguments(call)), cancellationToken).ConfigureAwait(false)
                ?? LlmToolOutput.FromText("The tool returned no output.", true);
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // A failing handler answers the model with an error result; the turn goes on.
            return LlmToolOutput.FromText(ClientTools.HandlerFailure(error, _connection), true);
        }
    }

    private static JsonElement Arguments(LlmToolCall call)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(call.ArgumentsJson) ? "{}" : call.ArgumentsJson);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed arguments reach the handler as the raw text, so it can refuse them.
            return JsonSerializer.SerializeToElement(call.ArgumentsJson);
        }
    }

    private static LlmAgentCompletionReason Reason(LlmCompletionStatus status) => status switch
    {
        LlmCompletionStatus.Completed => LlmAgentCompletionReason.Completed,
        LlmCompletionStatus.Incomplete => LlmAgentCompletionReason.Truncation,
        LlmCompletionStatus.Refused => LlmAgentCompletionReason.Refusal,
        LlmCompletionStatus.Failed => LlmAgentCompletionReason.ProviderFailure,
        _ => LlmAgentCompletionReason.Unknown,
    };

    private LlmChatRequest Request(string modelId, LlmAgentTurnRequest turn, IReadOnlyList<LlmAgentContextEntry>? entries = null) => new()
    {
        ModelId = modelId,
        Instructions = turn.Instructions ?? _options.Instructions,
        Messages = ManagedAgentContext.Outgoing(entries ?? Snapshot().Entries),
        Tools = _tools,
        HostedTools = _hostedTools,
        MaxHostedTurns = _options.MaxHostedTurns,
        ReasoningLevel = turn.ReasoningLevel,
        ServiceTier = turn.ServiceTier,
        AgentCount = turn.AgentCount,
        Temperature = turn.Temperature,
        MaxOutputTokens = turn.MaxOutputTokens,
        ToolChoice = turn.ToolChoice,
        ConversationKey = ThreadId,
        AgentToolScope = _scope,
    };

    private async Task<LlmChatResult> SideRequestAsync(LlmChatRequest request, CancellationToken cancellationToken)
    {
        await foreach (var item in _stream(request with { AgentToolScope = _scope }, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
            if (item is LlmChatCompletionEvent completion)
                return completion.Result;
        throw new LlmProviderException("The provider stream ended without a completion.", _connection.Transport);
    }

    private async Task<ContextEstimate?> EstimateAsync(IReadOnlyList<LlmAgentContextEntry> entries, LlmAgentTurnRequest? prospective, CancellationToken cancellationToken)
    {
        if (prospective is not null)
            entries = [.. entries, new LlmAgentContextEntry("prospective", "prospective", UserMessage(prospective))];
        var request = Request(prospective?.ModelId ?? _options.ModelId, prospective ?? new LlmAgentTurnRequest(), entries);
        return await _estimator.EstimateAsync(_connection, request,
            new Dictionary<InferenceResourceReference, InferenceResourceDescriptor>(), cancellationToken).ConfigureAwait(false);
    }

    private LlmModel? Model(string modelId) => _catalog.FirstOrDefault(model => model.Id == modelId);

    private LlmAgentContext Snapshot()
    {
        lock (_gate) return _context;
    }

    /// <summary>Adds the entries, or replaces those with the same id, and moves the revision on.</summary>
    private void Upsert(IReadOnlyList<LlmAgentContextEntry> entries)
    {
        if (entries.Count == 0) return;
        lock (_gate)
        {
            var list = _context.Entries.ToList();
            foreach (var entry in entries)
            {
                var index = list.FindIndex(existing => existing.Id == entry.Id);
                if (index >= 0) list[index] = entry;
                else list.Add(entry);
            }
            _context = _context with { Entries = list.AsReadOnly(), Revision = _context.Revision + 1 };
        }
    }

    private void Replace(LlmAgentContext context, long expectedRevision)
    {
        if (_context.Revision != expectedRevision)
            throw new InvalidOperationException($"The context changed: revision {_context.Revision}, expected {expectedRevision}.");
        _context = context with { Revision = _context.Revision + 1 };
    }

    public Task SteerAsync(string turnId, IReadOnlyList<LlmAgentContent> input, IReadOnlyList<LlmMessageAttachment> attachments, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_running?.TurnId != turnId)
                throw new InvalidOperationException("The turn is not running.");
            _steers.Enqueue(UserMessage(new LlmAgentTurnRequest { Input = input, Attachments = attachments ?? [] }));
        }
        return Task.CompletedTask;
    }

    public Task InterruptAsync(string turnId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_running is { } running && running.TurnId == turnId)
                running.Interrupt.Cancel();
        }
        return Task.CompletedTask;
    }

    public IAsyncEnumerable<LlmAgentEvent> ObserveAsync(CancellationToken cancellationToken = default) =>
        _resources.ObserveAsync(cancellationToken);

    public Task<IReadOnlyList<LlmAgentResource>> GetResourcesAsync(CancellationToken cancellationToken = default) =>
        NoAgentResources.GetAsync();

    public Task<LlmAgentResourceOutput> ReadResourceOutputAsync(string resourceId, string? cursor, CancellationToken cancellationToken = default) =>
        NoAgentResources.ReadAsync();

    public Task<LlmAgentResourceStopStatus> StopResourceAsync(string resourceId, CancellationToken cancellationToken = default) =>
        _resources.StopAsync();

    public ValueTask DisposeAsync()
    {
        lock (_gate) _running?.Interrupt.Cancel();
        _resources.Dispose();
        return ValueTask.CompletedTask;
    }
}
