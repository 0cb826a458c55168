/*
 * Exposes a Qwen language model, run by the TensorSharp runtime, through the Taldenix LLM
 * interface. It checks requests, loads a model pack onto a backend and streams reasoning, text and
 * tool calls as events that end with one completion event. Start, load, unload and stop are each
 * accepted through a shared lifetime object while `_stopGate` is held. Each streaming call runs a
 * producer task that writes into a bounded channel, and the caller's enumerator reads from that
 * channel. Unload and stop first drain every live stream and only then release the model lease. A
 * failed cleanup sets a flag that refuses further loads and streams until a release succeeds.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;
using TensorSharp.Runtime;
using TensorSharp.Server;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

/// <summary>Taldenix LLM facade over the TensorSharp Qwen runtime.</summary>
public sealed class QwenLlmInference : ITensorLlmInference
{
    /// <summary>
    /// Only these two levels are advertised and accepted, and ValidateRequest rejects any other.
    /// High turns on the runtime's thinking mode, and None leaves it off.
    /// </summary>
    static readonly FrozenSet<LlmReasoningLevel> ReasoningLevels =
        new[] { LlmReasoningLevel.None, LlmReasoningLevel.High }.ToFrozenSet();
    readonly ITensorModelPackManager _packs;
    readonly string? _scratchDirectory;
    /// <summary>
    /// Set only after a load succeeds and cleared on release. Whether it is null decides if
    /// model-id checks compare against the loaded pack or search every installed pack.
    /// </summary>
    TensorModelPackDefinition? _definition;
    readonly TensorBackendKind _requestedBackend;
    readonly TensorExecutionCoordinator _coordinator;
    /// <summary>
    /// True when the constructor created the coordinator itself. In that case, and only then,
    /// StopCoreAsync disposes it.
    /// </summary>
    readonly bool _ownsCoordinator;
    readonly TensorModelLifetime _lifetime;
    readonly IQwenModelRuntime _runtime;
    readonly GgmlRuntimeOwner _runtimeOwner;
    /// <summary>
    /// Scratch storage for image attachments. It is created from the scratch directory on each
    /// successful load and disposed whenever the model is released.
    /// </summary>
    QwenImageFiles? _images;
    /// <summary>
    /// The pack lease held while the runtime has the model loaded. While it is non-null,
    /// LoadCoreAsync refuses to load another model.
    /// </summary>
    TensorModelPackLease? _modelLease;
    TensorBackendKind? _loadedBackend;
    /// <summary>
    /// _stopRequested is set as soon as StopAsync begins, and ThrowIfDisposed treats it like
    /// _disposed, which is set only when stopping finishes. _releaseRequired is set when unloading
    /// or stream cleanup fails, and it blocks new admission.
    /// </summary>
    volatile bool _disposed, _stopRequested, _releaseRequired;
    /// <summary>
    /// _stopAttempt is the task of the latest stop, completed by StopCoreAsync. _disposal caches
    /// the first DisposeAsync task so that repeated disposal awaits the same work.
    /// </summary>
    Task? _stopAttempt, _disposal;
    /// <summary>
    /// Guards stop state, the stream set and the admission of lifecycle transitions.
    /// StreamOperation also takes it when it removes itself.
    /// </summary>
    readonly object _stopGate = new();
    /// <summary>
    /// Live stream operations, kept so that unload and stop can halt them and await them before the
    /// model is released.
    /// </summary>
    readonly HashSet<StreamOperation> _streams = [];

    /// <summary>Creates an unloaded facade guarded by shared lifecycle ownership.</summary>
    public QwenLlmInference(
        ITensorModelPackManager packs,
        TensorBackendKind backend,
        string? scratchDirectory,
        TensorExecutionCoordinator? coordinator = null,
        GgmlRuntimeOwner? runtimeOwner = null)
        : this(packs, new QwenModelRuntime(), backend, scratchDirectory, coordinator, runtimeOwner)
    {
    }

    /// <summary>
    /// Accepts any runtime implementation. When no coordinator is passed, a private one is created
    /// and owned. When no runtime owner is passed, the shared one is fetched or created.
    /// </summary>
    internal QwenLlmInference(
        ITensorModelPackManager packs,
        IQwenModelRuntime runtime,
        TensorBackendKind backend,
        string? scratchDirectory,
        TensorExecutionCoordinator? coordinator = null,
        GgmlRuntimeOwner? runtimeOwner = null)
    {
        ArgumentNullException.ThrowIfNull(packs, nameof(packs));
        ArgumentNullException.ThrowIfNull(runtime, nameof(runtime));
        _scratchDirectory = scratchDirectory;
        _packs = packs;
        _runtime = runtime;
        _runtimeOwner = runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate();
        _lifetime = new(this);
        _requestedBackend = backend;
        _coordinator = coordinator ?? new();
        _ownsCoordinator = coordinator is null;
    }

    /// <inheritdoc/>
    public InferenceImplementationDescriptor Descriptor => QwenSetup.Definition.Implementation;

    /// <inheritdoc/>
    public async Task<LlmCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the model lookup, which may query the pack manager when
        // nothing is loaded. A null model id always passes.
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        await ValidateModelIdAsync(modelId, cancellationToken).ConfigureAwait(false);
        return CapabilitiesFor(modelId);
    }

    /// <summary>
    /// Every capability is fixed except prompt images. Images are supported only when a model is
    /// loaded, the id is null or names that model, and the runtime reports a loaded vision encoder.
    /// </summary>
    LlmCapabilities CapabilitiesFor(string? modelId) => new()
    {
        OutputLimitEnforcement = LlmOutputLimitEnforcement.EngineEnforced,
        SupportsStreaming = InferenceSupport.Supported,
        SupportsModelListing = InferenceSupport.Supported,
        SupportsJsonSchema = InferenceSupport.Supported,
        SupportsJsonObject = InferenceSupport.Supported,
        ReasoningLevels = ReasoningLevels,
        SupportsReasoningText = InferenceSupport.Supported,
        SupportsStreamingUsage = InferenceSupport.Supported,
        SupportsTemperature = InferenceSupport.Supported,
        SupportsTopP = InferenceSupport.Supported,
        SupportsTopK = InferenceSupport.Supported,
        SupportsSeed = InferenceSupport.Supported,
        SupportsPresencePenalty = InferenceSupport.Supported,
        SupportsFrequencyPenalty = InferenceSupport.Supported,
        SupportsToolUse = InferenceSupport.Supported,
        Tools = new() { SupportsParallelCalls = InferenceSupport.Supported },
        SupportsPromptImages = _definition is not null &&
            (modelId is null || modelId == _definition.Key.ModelId) &&
            _runtime.VisionEncoderLoaded
            ? InferenceSupport.Supported
            : InferenceSupport.Unsupported,
        SupportsPromptDocuments = InferenceSupport.Unsupported
    };

    /// <inheritdoc/>
    public Task<IReadOnlyList<LlmModelInfo>> RefreshModelsAsync(
        CancellationToken cancellationToken = default) => ListModelsAsync(cancellationToken);

    /// <inheritdoc/>
    public async Task<IReadOnlyList<LlmModelInfo>> ListModelsAsync(
        CancellationToken cancellationToken = default)
    {
        // Lists every pack that is a language-generation pack with the "qwen3-gguf" architecture,
        // whether or not it is loaded.
        ThrowIfDisposed();
        var models = new List<LlmModelInfo>();
        foreach (var definition in await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false))
        {
            // MaxContextTokens is known only for the currently loaded pack, whose value comes from
            // the runtime. Every other pack reports null.
            if (definition.Capability == TensorCapability.LanguageGeneration &&
                definition.RuntimeArchitecture == "qwen3-gguf")
                models.Add(new(
                    definition.Key.ModelId,
                    definition.Key.ModelId,
                    "Qwen",
                    CapabilitiesFor(definition.Key.ModelId))
                {
                    MaxContextTokens = definition.Key == _definition?.Key ? _runtime.ContextLength : null
                });
        }
        return models;
    }

    /// <inheritdoc/>
    public IAsyncEnumerable<LlmStreamEvent> StreamAsync(LlmInferenceRequest request,
        CancellationToken cancellationToken = default) => ReadStreamAsync(this, request, cancellationToken);

    /// <summary>
    /// Runs on the producer task that StreamOperation starts, not on the caller's enumerator, and
    /// its token is the operation's source-stop token. It checks the request, enters an execution
    /// slot, holds the coordinator for the model and backend, and then drives the runtime stream
    /// through the output parser.
    /// </summary>
    async IAsyncEnumerable<LlmStreamEvent> StreamCoreAsync(
        LlmInferenceRequest request,
        StreamOperation operation,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfReleaseRequired();
        ArgumentNullException.ThrowIfNull(request);
        // Rejects a continuation policy that is an undefined value cast into the enum.
        if (request.UnboundContinuationState is { } unbound && !Enum.IsDefined(unbound))
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "Unknown continuation policy.");
        // Counts messages that carry continuation state, which Qwen cannot replay. Such messages
        // are accepted only under Omit. For example, two such messages under Omit have their state
        // set to null and report OmittedContinuationStateCount 2.
        var omitted = request.Messages.Count(message => message.ContinuationState is not null);
        if (omitted > 0 && request.UnboundContinuationState != LlmUnboundContinuationState.Omit)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen cannot replay supplied continuation state.");
        if (omitted > 0)
            request = request with
            {
                Messages = [.. request.Messages.Select(message => message with { ContinuationState = null })]
            };
        ValidateRequest(request);
        // The model-id check, the vision check and the reads of _definition and _loadedBackend all
        // happen after the slot is entered. From this point, the execution's token governs
        // cancellation in place of the caller's token.
        await using var execution = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        await ValidateModelIdAsync(request.ModelId, cancellationToken).ConfigureAwait(false);
        // Images need the vision encoder. This is checked here, after the model id has been
        // validated against the loaded pack.
        if (request.Messages.Any(static message => message.Attachments.Count > 0) &&
            !_runtime.VisionEncoderLoaded)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "This Qwen model has no vision projector, so it accepts text and no images.");
        var definition = _definition!;
        var executionToken = execution.CancellationToken;
        // A null backend means no model is loaded. That is reported as exhausted capacity, not as
        // an invalid request.
        var backend = _loadedBackend ?? throw new InferenceException(
            InferenceFailureCode.CapacityExhausted, "The Qwen backend was not loaded.");
        // The coordinator hold lasts until this enumerator is disposed, so it covers generation
        // and the cleanup in the finally block.
        await using var _ = await _coordinator.AcquireAsync(definition.Key, backend, executionToken)
            .ConfigureAwait(false);
        // A new chat session is created for each request, so no conversation state carries over
        // between calls.
        using var session = new ChatSession();
        var messages = BuildMessages(request, _images!);
        var tools = BuildTools(request.Tools);
        var thinking = request.ReasoningLevel == LlmReasoningLevel.High;
        // The schema is checked first and the prompt is then extended with it. The decoding
        // grammar itself is compiled later, in CreateSamplingAsync.
        var structuredFormat = CreateStructuredFormat(request.StructuredOutput);
        if (structuredFormat is not null)
        {
            var schemaValidation = StructuredOutputValidator.ValidateSchema(structuredFormat);
            if (!schemaValidation.IsValid)
                throw new InferenceException(InferenceFailureCode.InvalidRequest,
                    "The response schema is not supported: " + string.Join("; ", schemaValidation.Errors));
            messages = StructuredOutputPrompt.Apply(messages, structuredFormat);
        }
        // When the caller sets no limit, 1024 output tokens are used, both for the fit check and
        // for generation.
        var maximum = request.MaxOutputTokens ?? 1024;
        // The context fit check runs before the grammar is compiled, so an oversized request fails
        // before that cost is paid.
        await EnsureFitsAsync(messages, tools, thinking, maximum, executionToken).ConfigureAwait(false);
        var sampling = await CreateSamplingAsync(request, structuredFormat, thinking, executionToken)
            .ConfigureAwait(false);
        // The parser is chosen by the runtime's architecture. It is given the thinking flag and
        // the tools so it can split reasoning and tool calls from content.
        var parser = OutputParserFactory.Create(_runtime.Architecture);
        parser.Init(thinking, tools);
        var output = new StringBuilder();
        var toolCalls = new List<LlmToolCall>();
        // These stay null until the runtime's Done update arrives. If the stream ends without that
        // update, the call fails as a protocol failure.
        int? promptTokens = null, evaluationTokens = null;
        string? finishReason = null;
        var started = Stopwatch.GetTimestamp();
        // This separate linked source lets cleanup cancel the runtime stream without cancelling
        // the execution token itself.
        using var streamStop = CancellationTokenSource.CreateLinkedTokenSource(executionToken);
        var updates = _runtime.StreamAsync(session, messages, maximum, sampling, tools, thinking,
            streamStop.Token).GetAsyncEnumerator(streamStop.Token);
        // settled becomes true only after the stream has run to its end and its final events were
        // yielded. primaryFailure keeps the generation error so cleanup errors can be reported
        // together with it.
        var settled = false;
        Exception? primaryFailure = null;
        try
        {
            // Each pass pulls one runtime update, turns it into parsed output and yields its
            // events. The pass that finds the end flushes the parser and then leaves the loop.
            while (true)
            {
                ParsedOutput? part;
                bool more;
                // C# forbids yield inside a try that has a catch. So the fetch and the event
                // enumeration each sit in their own try, which records the error and rethrows, and
                // the yield stays outside.
                try
                {
                    executionToken.ThrowIfCancellationRequested();
                    more = await updates.MoveNextAsync().ConfigureAwait(false);
                    if (!more)
                    {
                        // The end of the stream is checked against cancellation again, so a stream
                        // that stopped because of cancellation is not reported as a normal finish.
                        executionToken.ThrowIfCancellationRequested();
                        if (promptTokens is null)
                            throw new InferenceException(InferenceFailureCode.ProtocolFailure,
                                "The Qwen runtime ended without a terminal update.");
                        // An empty final piece makes the parser emit whatever text it still
                        // buffers.
                        part = parser.Add(string.Empty, true);
                    }
                    else
                    {
                        var update = updates.Current;
                        // The Done update carries the token counts and the finish reason but no
                        // text. The loop continues so the enumerator can reach its real end.
                        if (update.Done)
                        {
                            promptTokens = update.PromptTokens;
                            evaluationTokens = update.EvalTokens;
                            finishReason = update.FinishReason;
                            continue;
                        }
                        // Tells the parser which prompt suffix the generation continues from.
                        if (update.RawGenerationSuffix is not null)
                            parser.SetGenerationPromptSuffix(update.RawGenerationSuffix);
                        var piece = update.Piece ?? "";
                        // Updates the runtime has already parsed bypass the parser. A raw update
                        // with an empty piece produces no events.
                        part = update.IsParsed
                            ? new()
                            {
                                Content = piece,
                                Thinking = update.ThinkingPiece ?? "",
                                ToolCalls = update.ParsedToolCalls?.ToList()
                            }
                            : string.IsNullOrEmpty(piece) ? null : parser.Add(piece, false);
                    }
                }
                catch (Exception error)
                {
                    primaryFailure = error;
                    throw;
                }
                // Events appends content to output and collects tool calls only while it is
                // enumerated. So every part is enumerated to its end, even when it yields nothing.
                using (var deltas = Events(part, output, toolCalls).GetEnumerator())
                {
                    while (true)
                    {
                        bool hasDelta;
                        try
                        {
                            hasDelta = deltas.MoveNext();
                        }
                        catch (Exception error)
                        {
                            primaryFailure = error;
                            throw;
                        }
                        if (!hasDelta)
                            break;
                        yield return deltas.Current;
                    }
                }
                // Only the flush pass reaches this point with more false, after its events have
                // been yielded.
                if (!more)
                {
                    settled = true;
                    break;
                }
            }
        }
        finally
        {
            // Runs on a normal end, on failure, and when the consumer disposes the enumerator
            // early. Each cleanup failure is also recorded on the operation, which later marks the
            // facade as needing release.
            var cleanupFailures = new List<Exception>();
            if (!settled)
            {
                try
                {
                    // When the stream did not settle, cancelling the linked source stops the
                    // runtime's generation before its enumerator is disposed.
                    await streamStop.CancelAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    cleanupFailures.Add(error);
                    operation.RecordCleanup(error, streamStop);
                }
            }
            try
            {
                // If the reader's retirement began cancelling the source-stop token, that
                // cancellation is awaited before the runtime enumerator is disposed.
                await operation.WaitForAbortAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                cleanupFailures.Add(error);
                operation.RecordCleanup(error, operation);
            }
            try
            {
                await updates.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                cleanupFailures.Add(error);
                operation.RecordCleanup(error, updates);
            }
            // A single failure is rethrown with its original stack. Several failures, with the
            // generation error placed first, are wrapped in an AggregateException. With no cleanup
            // failure, the generation error simply keeps propagating.
            if (cleanupFailures.Count > 0)
            {
                if (primaryFailure != null)
                    cleanupFailures.Insert(0, primaryFailure);
                if (cleanupFailures.Count == 1)
                    ExceptionDispatchInfo.Capture(cleanupFailures[0]).Throw();
                throw new AggregateException(cleanupFailures);
            }
        }
        // For structured output, the text is validated against the schema and replaced by its
        // normalized form. Output that does not match fails as a protocol failure, after its text
        // deltas were already streamed.
        string? structured = output.ToString();
        LlmStructuredOutputValidation? structuredValidation = null;
        if (structuredFormat is not null)
        {
            var validation = StructuredOutputValidator.NormalizeOutput(structured, structuredFormat);
            structuredValidation = new(LlmStructuredOutputEnforcement.ProviderJsonSchema,
                true, validation.IsValid, validation.Errors);
            if (!validation.IsValid)
                throw new InferenceException(InferenceFailureCode.ProtocolFailure,
                    "Qwen output did not satisfy the requested schema: " + string.Join("; ", validation.Errors));
            structured = validation.NormalizedContent;
        }
        // A cancellation that arrives during generation or validation still takes precedence over
        // emitting the completion event.
        executionToken.ThrowIfCancellationRequested();
        // Maps runtime finish reasons to a status. For example, "eos" gives Completed,
        // "max_tokens" gives Incomplete, and null or an unknown reason gives Unknown.
        var status = finishReason switch
        {
            "eos" or "stop" or "stop_sequence" => LlmCompletionStatus.Completed,
            "max_tokens" or "repetition" or "thinking_budget" or "aborted" or "cancelled" =>
                LlmCompletionStatus.Incomplete,
            "error" => LlmCompletionStatus.Failed,
            _ => LlmCompletionStatus.Unknown
        };
        // IncompleteReason renames "max_tokens" to "max_output_tokens" and passes other incomplete
        // reasons through. Total usage is a nullable sum, for example 120 prompt plus 40 generated
        // tokens gives 160, and it is null if either count is null.
        var result = new LlmInferenceResult
        {
            Text = structured,
            OmittedContinuationStateCount = omitted,
            Status = status,
            FinishReason = finishReason,
            IncompleteReason = status == LlmCompletionStatus.Incomplete
                ? finishReason == "max_tokens" ? "max_output_tokens" : finishReason
                : null,
            Usage = new(promptTokens, evaluationTokens, promptTokens + evaluationTokens),
            ToolCalls = toolCalls,
            StructuredOutput = structuredValidation,
            Provenance = new()
            {
                ImplementationId = Descriptor.Id,
                ModelId = definition.Key.ModelId,
                ModelRevision = definition.Key.Revision,
                Runtime = "TensorSharp",
                RuntimeVersion = RuntimeVersion(),
                Backend = _runtime.LoadedBackend,
                Elapsed = Stopwatch.GetElapsedTime(started)
            }
        };
        yield return new LlmCompletionEvent(result);
    }

    /// <inheritdoc/>
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        // Handlers are stored on the lifetime object, which raises the status changes.
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }

    /// <inheritdoc/>
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    {
        // Returns the lifetime's current snapshot. It works after disposal too, because it does
        // not call ThrowIfDisposed.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_lifetime.Observation);
    }

    /// <inheritdoc/>
    public TensorBackendKind RequestedBackend => _requestedBackend;

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // After a stop has been requested, start is a no-op rather than an error. The check is
        // repeated under the lock because StopAsync sets the flag while holding that same lock.
        // The transition only checks the release flag again and reports Running, and it loads
        // nothing.
        cancellationToken.ThrowIfCancellationRequested();
        if (_stopRequested) return Task.CompletedTask;
        ThrowIfReleaseRequired();
        lock (_stopGate)
        {
            if (_stopRequested)
                return Task.CompletedTask;
            return _lifetime.AcceptAsync(TensorEngineState.Starting, null, null,
                token =>
                {
                    ThrowIfReleaseRequired();
                    return Task.FromResult(new TensorEngineStatus(null, null,
                        TensorEngineState.Running, DateTimeOffset.UtcNow, null, null));
                }, cancellationToken);
        }
    }

    /// <inheritdoc/>
    public async Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default)
    {
        // Lookup, compatibility, backend overlap and install state are all checked before the lock
        // is taken. Missing packs become ModelUnavailable, and incompatible packs become
        // InvalidRequest.
        ThrowIfDisposed();
        ThrowIfReleaseRequired();
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();
        TensorModelPackDefinition definition;
        try
        {
            definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (KeyNotFoundException error)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, error.Message, error);
        }
        try
        {
            QwenModelCompatibility.Validate(definition);
        }
        catch (ArgumentException error)
        {
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "The model pack is not supported by Qwen.", error);
        }
        // Passes if any backend compatible with the requested kind on the runtime owner's target
        // platform is among the pack's supported backends.
        if (!GgmlRuntimeOwner.CompatibleBackends(_requestedBackend, _runtimeOwner.Plan.TargetRid)
            .Any(definition.SupportedBackends.Contains))
            throw new InferenceException(InferenceFailureCode.CapacityExhausted,
                $"Model pack '{definition.Key}' does not support the requested backend.");
        var status = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                status.Detail ?? $"Model pack '{definition.Key}' is not installed.");
        Task loading;
        lock (_stopGate)
        {
            // Checked again under the lock so that a stop beginning after the checks above cannot
            // be followed by an accepted load.
            ThrowIfDisposed();
            ThrowIfReleaseRequired();
            // A Native request is recorded with a null backend, because the concrete backend is
            // known only after LoadCoreAsync resolves it.
            loading = _lifetime.AcceptAsync(TensorEngineState.Loading, model,
                _requestedBackend == TensorBackendKind.Native ? null : _requestedBackend,
                token => LoadCoreAsync(definition, _requestedBackend, token), cancellationToken);
        }
        await loading.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs as the Loading transition while holding the lifetime's load slot. It acquires the
    /// lease, resolves a native backend, loads the runtime, creates image scratch files, and
    /// publishes the loaded state last. Any failure goes through CleanupFailedLoadAsync.
    /// </summary>
    async Task<TensorEngineStatus> LoadCoreAsync(
        TensorModelPackDefinition definition, TensorBackendKind backend, CancellationToken cancellationToken)
    {
        using var _ = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfReleaseRequired();
        // A lease left over from a failed cleanup blocks the load until a release succeeds.
        if (_modelLease != null)
            throw new InferenceException(InferenceFailureCode.CapacityExhausted,
                "The previous model ownership must be released before loading another model.");
        TensorModelPackLease lease;
        try
        {
            lease = await _packs.AcquireAsync(definition.Key, cancellationToken).ConfigureAwait(false);
        }
        catch (TensorModelPackException error)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, error.Message, error);
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A native request is resolved by the runtime owner to a concrete backend, which must
            // also be one the pack supports.
            if (GgmlRuntimeOwner.IsNative(backend))
            {
                backend = await _runtimeOwner.AcquireBackendAsync(backend, cancellationToken)
                    .ConfigureAwait(false);
                if (!definition.SupportedBackends.Contains(backend))
                    throw new InferenceException(InferenceFailureCode.CapacityExhausted,
                        "The initialized backend is incompatible with this model pack.");
            }
            // The lease is stored before the runtime load starts.
            _modelLease = lease;
            await _runtime.LoadAsync(definition, lease, BackendName(backend), cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            _images = QwenImageFiles.Create(_scratchDirectory);
            // Marked loaded, and the backend and definition published, only after the runtime load
            // and image scratch creation have both succeeded.
            _lifetime.MarkLoaded(definition.Key, backend, _runtime.ExpertPlacement);
            _modelLease = lease;
            _loadedBackend = backend;
            _definition = definition;
            return new(definition.Key, backend, TensorEngineState.Loaded,
                DateTimeOffset.UtcNow, null, _runtime.ExpertPlacement);
        }
        catch (OperationCanceledException error) { await CleanupFailedLoadAsync(lease, error).ConfigureAwait(false); throw; }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await CleanupFailedLoadAsync(lease, exception).ConfigureAwait(false);
            // Other failures go through the same cleanup and are then mapped. I/O, invalid data,
            // format and overflow errors become ModelCorrupt, and everything else, including
            // running out of memory, becomes CapacityExhausted. The message prefers the first
            // inner message of an AggregateException.
            throw exception switch
            {
                OutOfMemoryException => new InferenceException(
                    InferenceFailureCode.CapacityExhausted,
                    $"TensorSharp could not load Qwen on backend '{backend}': " +
                    ((exception as AggregateException)?.InnerExceptions[0].Message ?? exception.Message),
                    exception),
                IOException or InvalidDataException or FormatException or OverflowException =>
                    new InferenceException(InferenceFailureCode.ModelCorrupt,
                        $"TensorSharp could not load Qwen on backend '{backend}': " +
                        ((exception as AggregateException)?.InnerExceptions[0].Message ?? exception.Message),
                        exception),
                _ => new InferenceException(InferenceFailureCode.CapacityExhausted,
                    $"TensorSharp could not load Qwen on backend '{backend}': " +
                    ((exception as AggregateException)?.InnerExceptions[0].Message ?? exception.Message),
                    exception)
            };
        }
    }

    /// <summary>
    /// Unloads the runtime, disposes the lease and drops the image files, in that order. If any
    /// step throws, the lease stays in _modelLease and _releaseRequired is set, which refuses later
    /// loads and streams. The load error and the cleanup error are then thrown together.
    /// </summary>
    async Task CleanupFailedLoadAsync(TensorModelPackLease lease, Exception original)
    {
        // The lease is stored first so that, if cleanup fails, it stays recorded as still owned.
        _modelLease = lease;
        try
        {
            _runtime.Unload();
            await lease.DisposeAsync().ConfigureAwait(false);
            _modelLease = null;
            _images?.Dispose();
            _images = null;
            _releaseRequired = false;
        }
        catch (Exception cleanupFailure)
        {
            _releaseRequired = true;
            throw new AggregateException(original, cleanupFailure);
        }
    }

    /// <inheritdoc/>
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        // Unloading keeps reporting the current model and backend until ReleaseModelAsync
        // completes and the state becomes Unloaded.
        lock (_stopGate)
        {
            ThrowIfDisposed();
            var current = _lifetime.Observation;
            return _lifetime.AcceptAsync(TensorEngineState.Unloading, current.Model, current.Backend,
                async token =>
                {
                    await ReleaseModelAsync(token).ConfigureAwait(false);
                    return new TensorEngineStatus(null, null,
                        TensorEngineState.Unloaded, DateTimeOffset.UtcNow, null, null);
                }, cancellationToken, true);
        }
    }

    /// <inheritdoc/>
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // StopAsync returns a completed task if the facade is already disposed or a stop is still
        // running. After a failed stop, a new attempt is allowed. _stopRequested is set first, so
        // ThrowIfDisposed refuses new work at once.
        TaskCompletionSource stopCompletion;
        TensorModelObservation observation;
        lock (_stopGate)
        {
            if (_disposed || _stopAttempt is { IsCompleted: false })
                return Task.CompletedTask;
            _stopRequested = true;
            // This completion tracks the stop work itself, so disposal can await it separately
            // from the accept task.
            stopCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _stopAttempt = stopCompletion.Task;
            observation = _lifetime.Observation;
            try
            {
                return _lifetime.AcceptAsync(TensorEngineState.Stopping, observation.Model,
                    observation.Backend, token => StopCoreAsync(stopCompletion, token),
                    cancellationToken, true);
            }
            catch (Exception error)
            {
                // Unblock any disposal waiting on the attempt without masking the refusal.
                stopCompletion.TrySetException(error);
                throw;
            }
        }
    }

    /// <summary>
    /// Releases the model, which drains streams, then disposes the runtime, the owned coordinator
    /// and the lifetime. Only then is the facade marked disposed. On failure _disposed stays false
    /// and the attempt completes faulted, so StopAsync may be tried again.
    /// </summary>
    async Task<TensorEngineStatus> StopCoreAsync(
        TaskCompletionSource completion, CancellationToken token)
    {
        try
        {
            await ReleaseModelAsync(token).ConfigureAwait(false);
            _runtime.Dispose();
            if (_ownsCoordinator)
            {
                _coordinator.Dispose();
            }
            _lifetime.Dispose();
            _disposed = true;
            completion.TrySetResult();
            return new(null, null, TensorEngineState.Stopped, DateTimeOffset.UtcNow, null, null);
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
            throw;
        }
    }

    /// <inheritdoc/>
    public ValueTask DisposeAsync()
    {
        lock (_stopGate)
        {
            // The first call starts DisposeCoreAsync, and every later call gets the same task.
            return new(_disposal ??= DisposeCoreAsync());
        }
    }

    async Task DisposeCoreAsync()
    {
        Task actualCleanup;
        Task cleanup;
        lock (_stopGate)
        {
            // Starts a stop only if none was ever attempted. StopAsync takes the same lock again,
            // which Monitor allows on the same thread.
            cleanup = _stopAttempt is null ? StopAsync() : Task.CompletedTask;
            // Read after StopAsync has set it. If a stop was already running, this is that stop's
            // task, and cleanup is already complete.
            actualCleanup = _stopAttempt;
        }
        await cleanup.ConfigureAwait(false);
        // Waits for the lifetime to become idle and then for the stop work itself, so disposal
        // finishes only after the model and runtime are released.
        await _lifetime.WhenIdleAsync().ConfigureAwait(false);
        await actualCleanup.ConfigureAwait(false);
    }

    /// <summary>
    /// Streams are drained first, so no generation is still using the model when it is unloaded.
    /// With no lease held, releasing does nothing beyond draining and entering the unload slot.
    /// </summary>
    async Task ReleaseModelAsync(CancellationToken urgency)
    {
        await DrainStreamsAsync().ConfigureAwait(false);
        var unloading = await _lifetime.EnterUnloadAsync(urgency).ConfigureAwait(false);
        try
        {
            if (_modelLease is null)
                return;
            try
            {
                _runtime.Unload();
                await _modelLease.DisposeAsync().ConfigureAwait(false);
                _modelLease = null;
                _images?.Dispose();
                _images = null;
                _loadedBackend = null;
                _definition = null;
                _releaseRequired = false;
                _lifetime.MarkUnloaded();
            }
            catch
            {
                // Native unwinding or exact ownership release failed. Keep the runtime owner held
                // and reject all further admission instead of cascading into its Dispose.
                _releaseRequired = true;
                throw;
            }
        }
        finally
        {
            // The unload slot may be null, so it is disposed only if one was returned.
            unloading?.Dispose();
        }
    }

    /// <summary>
    /// Skipped when the runtime reports no context length or cannot estimate the prompt. For
    /// example, an estimate of 3100 plus 1024 output tokens is 4124, which is refused when the
    /// model fits 4096. The long sum prevents int overflow.
    /// </summary>
    async Task EnsureFitsAsync(List<ChatMessage> messages, List<ToolFunction>? tools,
        bool thinking, int maxOutputTokens, CancellationToken cancellationToken)
    {
        if (_runtime.ContextLength is not { } usable) return;
        // Token estimation runs on the thread pool, and the token can cancel it before it starts.
        var prompt = await Task.Run(
            () => _runtime.EstimatePromptTokens(messages, tools, thinking),
            cancellationToken).ConfigureAwait(false);
        if (prompt is { } tokens && (long)tokens + maxOutputTokens > usable)
            throw new InferenceException(InferenceFailureCode.CapacityExhausted,
                $"The request needs about {(long)tokens + maxOutputTokens} tokens; the loaded model fits {usable} in the memory available.");
    }

    async Task<SamplingConfig> CreateSamplingAsync(LlmInferenceRequest request,
        StructuredOutputFormat? format, bool thinking, CancellationToken cancellationToken)
    {
        // With no temperature the greedy preset is used. Any temperature, including 0, builds a
        // new sampling config.
        var sampling = request.Temperature is { } temperature
            ? new SamplingConfig { Temperature = (float)temperature }
            : SamplingConfig.Greedy;
        // ValidateRequest accepts TopP, TopK and Seed only with a positive temperature, so on the
        // greedy preset only the penalties can be applied.
        if (request.TopP is { } topP) sampling.TopP = (float)topP;
        if (request.TopK is { } topK) sampling.TopK = topK;
        if (request.Seed is { } seed) sampling.Seed = seed;
        if (request.PresencePenalty is { } presence)
            sampling.PresencePenalty = (float)presence;
        if (request.FrequencyPenalty is { } frequency)
            sampling.FrequencyPenalty = (float)frequency;
        if (format is null) return sampling;
        try
        {
            // The schema is compiled into a decoding grammar on the thread pool. Argument,
            // invalid-operation and grammar-parse errors become InvalidRequest.
            await Task.Run(() => _runtime.ApplyGrammar(sampling, format, thinking),
                cancellationToken).ConfigureAwait(false);
            return sampling;
        }
        catch (Exception error) when (error is ArgumentException or
            InvalidOperationException or TensorSharp.Runtime.Grammar.GrammarParseException)
        {
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "The response schema could not be compiled into a decoding constraint.", error);
        }
    }

    /// <summary>
    /// The raw JSON text of the schema is passed with the strict flag set to true.
    /// </summary>
    static StructuredOutputFormat? CreateStructuredFormat(LlmStructuredOutputRequest? request) =>
        request is null
            ? null
            : StructuredOutputFormat.JsonSchema(request.Name, request.Schema.GetRawText(),
                true, request.Description);

    /// <summary>
    /// A non-blank instruction becomes the leading system message. A message made only of tool
    /// results adds nothing itself. Any other message is added with its image paths and tool calls,
    /// and each of its tool results then follows as a "tool" message.
    /// </summary>
    static List<ChatMessage> BuildMessages(LlmInferenceRequest request, QwenImageFiles images)
    {
        var messages = new List<ChatMessage>(request.Messages.Count + (request.Instructions is not null ? 1 : 0));
        if (!string.IsNullOrWhiteSpace(request.Instructions))
            messages.Add(new() { Role = "system", Content = request.Instructions });
        foreach (var message in request.Messages)
        {
            // For example, a message with no content, no attachments and two tool results yields
            // just two tool messages.
            if (message.ToolResults.Count == 0 ||
                !string.IsNullOrEmpty(message.Content) ||
                message.Attachments.Count > 0)
                messages.Add(new()
                {
                    Role = message.Role,
                    Content = message.Content,
                    ImagePaths = message.Attachments.Count == 0 ? null : message.Attachments.Cast<LlmAttachment>().Select(images.Write).ToList(),
                    ToolCalls = message.ToolCalls.Count == 0 ? null :
                        message.ToolCalls.Cast<LlmToolCall>().Select((call, index) => new ToolCall
                        { Id = call.Id, Name = call.Name, Arguments = QwenJson.ReadArguments(call.ArgumentsJson), Index = index }).ToList()
                });
            messages.AddRange(message.ToolResults.Cast<LlmToolResult>().Select(result => new ChatMessage
            {
                Role = "tool",
                ToolCallId = result.ToolCallId,
                Content = ToolResultText(result.Output)
            }));
        }
        return messages;
    }

    /// <summary>
    /// Text parts are joined with newlines. A resource without data contributes its text, or its
    /// URI when the text is null. For example, error output with parts "a" and "b" gives "Error:
    /// a\nb".
    /// </summary>
    static string ToolResultText(LlmToolOutput output)
    {
        var text = string.Join("\n", output.Parts.Select(static part => part switch
        {
            LlmToolOutputText textPart => textPart.Text,
            LlmToolOutputResource { Data: null } resource => resource.Text ?? resource.Uri,
            _ => throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen tool results accept text parts only.")
        }));
        return output.IsError ? "Error: " + text : text;
    }

    /// <summary>
    /// Returns null when there are no tools. Otherwise the definitions are written to JSON and
    /// parsed into the runtime's tool function list.
    /// </summary>
    static List<ToolFunction>? BuildTools(IReadOnlyList<LlmClientToolDefinition> tools)
    {
        if (tools.Count == 0) return null;
        return ToolFunction.ParseList(QwenJson.WriteTools(tools.Cast<LlmToolDefinition>().ToArray()));
    }

    /// <summary>
    /// Lazy: output and toolCalls change only as the sequence is enumerated. Events come in the
    /// order reasoning, text, then three events for each tool call.
    /// </summary>
    static IEnumerable<LlmStreamEvent> Events(ParsedOutput? part, StringBuilder output, List<LlmToolCall> toolCalls)
    {
        if (part is null) yield break;
        if (!string.IsNullOrEmpty(part.Thinking))
            yield return new LlmReasoningDeltaEvent(part.Thinking, false);
        if (!string.IsNullOrEmpty(part.Content))
        {
            output.Append(part.Content);
            yield return new LlmTextDeltaEvent(part.Content);
        }
        foreach (var parsed in part.ToolCalls ?? [])
        {
            // When the runtime supplies no id, a "call_" id is generated from a new GUID.
            var id = parsed.Id ?? $"call_{Guid.NewGuid():N}";
            var completed = new LlmToolCall(id, parsed.Name,
                QwenJson.WriteArguments((Dictionary<string, object>)parsed.Arguments));
            // The index is the count of earlier calls in this response, so the first call is 0 and
            // the next 1.
            yield return new LlmToolCallStartedEvent(id, parsed.Name, toolCalls.Count);
            yield return new LlmToolCallArgumentsDeltaEvent(id, completed.ArgumentsJson);
            yield return new LlmToolCallCompletedEvent(completed);
            toolCalls.Add(completed);
        }
    }

    /// <summary>
    /// Rejects every request feature this runtime does not implement, and checks ranges, before any
    /// model work is entered.
    /// </summary>
    static void ValidateRequest(LlmInferenceRequest request)
    {
        if (request.ProviderControls is not null)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not implement connector-owned provider controls.");
        if (request.ExplicitCache is not null)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not implement native provider cache selection.");
        // Only the concrete function-tool types are accepted, for definitions, calls and results
        // alike.
        if (request.Tools.Any(static tool => tool is not LlmToolDefinition) ||
            request.Messages.Any(static message =>
                message.ToolCalls.Any(static call => call is not LlmToolCall) ||
                message.ToolResults.Any(static result => result is not LlmToolResult)))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen implements function tools only.");
        // HostedTools must be a non-null empty list and MaxHostedTurns must be null, otherwise the
        // request is refused.
        if (request.HostedTools is null || request.HostedTools.Count > 0 || request.MaxHostedTurns is not null)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not implement hosted tools or hosted turn limits.");
        if (request.Resources is not null)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not materialize caller-owned resources.");
        // An empty message list is allowed only with a non-blank instruction.
        if (request.Messages.Count == 0 && string.IsNullOrWhiteSpace(request.Instructions))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "At least one instruction or message is required.");
        if (request.MaxOutputTokens is <= 0)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "MaxOutputTokens must be positive.");
        // Temperature must be finite and within 0 to 2, inclusive.
        if (request.Temperature is { } temperature &&
            (!double.IsFinite(temperature) || temperature is < 0 or > 2))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Temperature must be between 0 and 2.");
        // TopP must be in (0, 1] and still positive after conversion to float. For example, 1e-50
        // is a positive double but becomes 0 as a float, so it is refused. The penalties must also
        // stay finite as floats, so 1e300 is refused.
        if (request.TopP is { } topP && (!double.IsFinite(topP) || topP is <= 0 or > 1 || (float)topP <= 0) ||
            request.TopK is <= 0 || request.Seed is < 0 ||
            request.PresencePenalty is { } presence && !float.IsFinite((float)presence) ||
            request.FrequencyPenalty is { } frequency && !float.IsFinite((float)frequency))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Invalid Qwen sampling control value.");
        // TopP, TopK and Seed require a temperature that is positive as a float, because otherwise
        // CreateSamplingAsync decodes greedily.
        if ((request.TopP is not null || request.TopK is not null || request.Seed is not null) &&
            !(request.Temperature is { } sampled && (float)sampled > 0))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen decodes greedily unless Temperature is positive; TopP, TopK and Seed require a sampling temperature.");
        // StopSequences must be a non-null empty list.
        if (request.StopSequences is null || request.StopSequences.Count > 0)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not support stop sequences.");
        if (request.ToolChoice is not null || request.AllowParallelToolCalls is not null)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen does not support a tool choice or parallel-call control.");
        // Every attachment must be an image.
        if (request.Messages.Any(message => message.Attachments.Any(attachment =>
                attachment is not LlmAttachment { Kind: LlmBinaryKind.Image })))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen accepts image attachments only.");
        // Tool-result resource parts that carry binary data are refused, matching what
        // ToolResultText can render.
        if (request.Messages.Any(message => message.ToolResults.Any(result =>
                result is LlmToolResult toolResult && toolResult.Output.Parts.Any(static part =>
                    part is LlmToolOutputResource { Data: not null }))))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "Qwen accepts text messages only.");
        // Checked against the same set the capabilities advertise.
        if (request.ReasoningLevel is { } level && !ReasoningLevels.Contains(level))
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                $"Qwen accepts reasoning level '{LlmReasoningLevel.None}' or '{LlmReasoningLevel.High}'; '{level}' was requested.");
    }

    /// <summary>
    /// A null id always passes. With a model loaded, the id must name that model. With none loaded,
    /// it must name some installed "qwen3-gguf" language-generation pack.
    /// </summary>
    async Task ValidateModelIdAsync(string? modelId, CancellationToken cancellationToken)
    {
        var matches = _definition is not null
            ? modelId == _definition.Key.ModelId
            : (await _packs.GetDefinitionsAsync(cancellationToken).ConfigureAwait(false)).Any(definition =>
                definition.Key.ModelId == modelId &&
                definition.Capability == TensorCapability.LanguageGeneration &&
                definition.RuntimeArchitecture == "qwen3-gguf");
        if (modelId is not null && !matches)
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Model '{modelId}' is not bound to this Qwen runtime.");
    }

    /// <summary>
    /// Maps a backend kind to the backend name string passed to the runtime's load. Kinds not
    /// listed here, including Native, throw.
    /// </summary>
    static string BackendName(TensorBackendKind backend) => backend switch
    {
        TensorBackendKind.Cpu => "cpu",
        TensorBackendKind.GgmlCpu => "ggml_cpu",
        TensorBackendKind.GgmlMetal => "ggml_metal",
        TensorBackendKind.GgmlCuda => "ggml_cuda",
        TensorBackendKind.GgmlVulkan => "ggml_vulkan",
        TensorBackendKind.Cuda => "cuda",
        TensorBackendKind.Mlx => "mlx",
        _ => throw new ArgumentOutOfRangeException(nameof(backend))
    };

    /// <summary>
    /// Reports the informational version of the assembly holding ModelService. It falls back to the
    /// assembly version, then to "unknown".
    /// </summary>
    static string RuntimeVersion() =>
        typeof(ModelService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ??
        typeof(ModelService).Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// A requested stop counts as disposed for admission, even before stopping finishes.
    /// </summary>
    void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed || _stopRequested, this);
    void ThrowIfReleaseRequired()
    {
        if (_releaseRequired)
            throw new InferenceException(InferenceFailureCode.CapacityExhausted,
                "The previous model cleanup failed. Release its ownership before admitting more model work.");
    }

    /// <summary>
    /// Checked and registered under the lock, so a drain sees either this operation or a stop flag
    /// that refuses it. The operation is registered before its producer starts.
    /// </summary>
    StreamOperation StartStream(LlmInferenceRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (_stopGate)
        {
            ThrowIfDisposed();
            ThrowIfReleaseRequired();
            var operation = new StreamOperation(this, token);
            _streams.Add(operation);
            operation.Start(request);
            return operation;
        }
    }

    /// <summary>
    /// The caller's side of a stream. It reads events from the operation's channel and fences each
    /// one, so nothing is delivered once delivery has stopped. The finally block retires the
    /// reader, cancels the producer if it has not settled, and waits for the producer to finish.
    /// </summary>
    static async IAsyncEnumerable<LlmStreamEvent> ReadStreamAsync(
        QwenLlmInference owner,
        LlmInferenceRequest request,
        [EnumeratorCancellation] CancellationToken token)
    {
        var operation = owner.StartStream(request, token);
        // Clears both references so this enumerator's state holds only the operation.
        owner = null!;
        request = null!;
        Exception? failure = null;
        try
        {
            while (true)
            {
                bool more;
                try
                {
                    // Returns false once the producer completes the channel without error. It
                    // throws the producer's failure if the channel was completed with one.
                    more = await operation.Events.Reader.WaitToReadAsync(token).ConfigureAwait(false);
                    operation.FenceDelivery(token);
                }
                catch (Exception error)
                {
                    failure = error;
                    break;
                }
                if (!more) break;
                while (operation.Events.Reader.TryRead(out var next))
                {
                    try
                    {
                        operation.FenceDelivery(token);
                    }
                    catch (Exception error)
                    {
                        failure = error;
                        break;
                    }
                    yield return next;
                }
                if (failure != null)
                {
                    break;
                }
            }
        }
        finally
        {
            var abortFailure = await operation.RetireReaderAsync().ConfigureAwait(false);
            // When the caller cancelled and the producer also reported a failure, the producer's
            // failure replaces the cancellation.
            if (failure is OperationCanceledException && token.IsCancellationRequested &&
                abortFailure != null)
            {
                failure = abortFailure;
                abortFailure = null;
            }
            // Also throws when cleanup failed after an otherwise normal read. In that case the
            // join returns the producer's failure.
            if (failure != null || operation.CleanupFailed)
            {
                var terminal = JoinStreamFailures(failure, abortFailure);
                if (terminal != null)
                    ExceptionDispatchInfo.Throw(terminal);
            }
        }
    }

    /// <summary>
    /// Snapshots the streams under the lock, stops delivery on each, and waits for every producer.
    /// If any cleanup failed, the combined failures are thrown and all the snapshotted streams stay
    /// registered. Otherwise each is removed and detached.
    /// </summary>
    async Task DrainStreamsAsync()
    {
        StreamOperation[] streams;
        lock (_stopGate)
            streams = [.. _streams];
        foreach (var operation in streams)
            operation.StopDelivery();
        // Completion never faults, because it resolves to the producer's failure or to null. So
        // this wait itself does not throw.
        var stopped = await Task.WhenAll(streams.Select(static operation => operation.Completion))
            .ConfigureAwait(false);
        Exception? cleanupFailure = null;
        for (var index = 0; index < streams.Length; index++)
        {
            if (streams[index].CleanupFailed)
                cleanupFailure = JoinStreamFailures(cleanupFailure, stopped[index]);
        }
        if (cleanupFailure != null)
            ExceptionDispatchInfo.Throw(cleanupFailure);
        lock (_stopGate)
        {
            foreach (var operation in streams)
            {
                _streams.Remove(operation);
                operation.DetachOwner();
            }
        }
    }

    /// <summary>
    /// Called by each producer as it settles. A recorded cleanup failure sets the release flag
    /// under the lock.
    /// </summary>
    void StreamSettled(StreamOperation operation)
    {
        lock (_stopGate)
        {
            if (operation.CleanupFailed)
                _releaseRequired = true;
        }
    }

    /// <summary>
    /// Combines two failures without duplicating any instance. Aggregates are flattened, and if the
    /// second adds nothing new the first is returned. For example, A joined with Aggregate(A, B)
    /// gives Aggregate(A, B), and A joined with A gives A.
    /// </summary>
    static Exception? JoinStreamFailures(Exception? first, Exception? second)
    {
        if (first is null)
            return second;
        if (second is null || ReferenceEquals(first, second))
            return first;
        IReadOnlyList<Exception> original = first is AggregateException originalFailure
            ? originalFailure.Flatten().InnerExceptions
            : new ReadOnlyCollection<Exception>([first]);
        IReadOnlyList<Exception> cleanup = second is AggregateException cleanupFailure
            ? cleanupFailure.Flatten().InnerExceptions
            : new ReadOnlyCollection<Exception>([second]);
        if (cleanup.All(error => original.Contains(error, ReferenceEqualityComparer.Instance)))
            return first;
        var failures = original.Concat(cleanup).Distinct<Exception>(ReferenceEqualityComparer.Instance).ToArray();
        return failures.Length == 1 ? failures[0] : new AggregateException(failures);
    }

    /// <summary>
    /// One operation per streaming call, shared by the producer task and the caller's reader. Both
    /// cancellation sources are linked to the caller's token. _sourceStop cancels generation, while
    /// _deliveryStop only interrupts channel writes.
    /// </summary>
    sealed class StreamOperation
    {
        readonly CancellationTokenSource _sourceStop, _deliveryStop;
        readonly object _sync = new();
        /// <summary>
        /// Resolves to the producer's final failure or to null. It is set only with TrySetResult,
        /// so it never faults.
        /// </summary>
        readonly TaskCompletionSource<Exception?> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        readonly List<Exception> _cleanupFailures = [];
        /// <summary>
        /// Each cleanup failure is stored together with the object whose cleanup threw.
        /// </summary>
        readonly List<object> _refusedOwners = [];
        QwenLlmInference? _owner;
        Task? _abort;
        Task<Exception?>? _readerRetirement;
        /// <summary>
        /// _settled is set by the producer once the generator is disposed, and no abort starts
        /// after that. _deliveryStopped makes FenceDelivery refuse further events.
        /// </summary>
        bool _settled, _deliveryStopped;

        /// <summary>
        /// Holds at most 32 events. Once the buffer is full, the producer's write waits until the
        /// reader catches up.
        /// </summary>
        internal Channel<LlmStreamEvent> Events { get; } = Channel.CreateBounded<LlmStreamEvent>(
            new BoundedChannelOptions(32)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
        internal StreamOperation(QwenLlmInference owner, CancellationToken token)
        {
            _owner = owner;
            _sourceStop = CancellationTokenSource.CreateLinkedTokenSource(token);
            _deliveryStop = CancellationTokenSource.CreateLinkedTokenSource(token);
        }
        internal Task<Exception?> Completion => _completion.Task;
        internal bool CleanupFailed
        {
            get
            {
                lock (_sync)
                    return _cleanupFailures.Count != 0;
            }
        }

        /// <summary>
        /// Runs the producer on the thread pool without a token, so that the producer itself
        /// completes the channel and Completion.
        /// </summary>
        internal void Start(LlmInferenceRequest request) =>
            _ = Task.Run(() => ProduceAsync(_owner!, request), CancellationToken.None);

        /// <summary>
        /// A volatile write, paired with the volatile read in RetireReaderCoreAsync.
        /// </summary>
        internal void DetachOwner() => Volatile.Write(ref _owner, null);

        internal void RecordCleanup(Exception error, object refusedOwner)
        {
            lock (_sync)
            {
                _cleanupFailures.Add(error);
                _refusedOwners.Add(refusedOwner);
            }
        }

        /// <summary>
        /// Refuses delivery once delivery has stopped, even for events already buffered in the
        /// channel.
        /// </summary>
        internal void FenceDelivery(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (_sync)
            {
                if (_deliveryStopped)
                    throw new OperationCanceledException(
                        "The Qwen stream delivery has retired.", token);
            }
        }

        /// <summary>
        /// The delivery token is cancelled only while the producer is unsettled, because a settled
        /// producer goes on to dispose that source.
        /// </summary>
        internal void StopDelivery()
        {
            lock (_sync)
            {
                _deliveryStopped = true;
                if (!_settled)
                    _deliveryStop.Cancel();
            }
        }

        internal Task<Exception?> RetireReaderAsync()
        {
            // Cached, so the reader is retired only once however often this is called.
            lock (_sync)
                return _readerRetirement ??= Task.Run(RetireReaderCoreAsync, CancellationToken.None);
        }

        async Task<Exception?> RetireReaderCoreAsync()
        {
            StopDelivery();
            lock (_sync)
            {
                // The source token is cancelled only while the producer is unsettled. That
                // cancellation is stored as _abort, which the generator's cleanup and the producer
                // both await.
                if (!_settled)
                    _abort ??= _sourceStop.CancelAsync();
            }
            var failure = await Completion.ConfigureAwait(false);
            var owner = Volatile.Read(ref _owner);
            // A stream whose cleanup failed stays registered with its owner, so a later drain
            // finds it and reports the failure.
            if (owner != null && !CleanupFailed)
            {
                lock (owner._stopGate)
                {
                    owner._streams.Remove(this);
                    DetachOwner();
                }
            }
            return failure;
        }

        /// <summary>
        /// Awaited by StreamCoreAsync's cleanup, and completed when no abort was started.
        /// </summary>
        internal Task WaitForAbortAsync()
        {
            lock (_sync)
                return _abort ?? Task.CompletedTask;
        }

        /// <summary>
        /// Enumerates StreamCoreAsync, writes each event into the channel, and then disposes the
        /// generator. It awaits any abort, merges the recorded cleanup failures, disposes both
        /// cancellation sources, reports to the owner, and completes the channel and Completion
        /// with the final failure.
        /// </summary>
        async Task ProduceAsync(QwenLlmInference owner, LlmInferenceRequest request)
        {
            IAsyncEnumerator<LlmStreamEvent>? source = null;
            Exception? failure = null;
            try
            {
                source = owner.StreamCoreAsync(request, this, _sourceStop.Token)
                    .GetAsyncEnumerator(_sourceStop.Token);
                request = null!;
                // If delivery stops during a write, that event is dropped and the loop keeps
                // pulling until the generator ends or its source token stops it.
                while (await source.MoveNextAsync().ConfigureAwait(false))
                {
                    try
                    {
                        await Events.Writer.WriteAsync(source.Current, _deliveryStop.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_deliveryStop.IsCancellationRequested)
                    {
                        // The reader owns retirement. Continue the generator's cleanup without
                        // pretending that the interrupted event may be delivered or fenced.
                    }
                }
            }
            catch (Exception error)
            {
                failure = error;
            }
            if (source != null)
            {
                try
                {
                    // Disposal runs the generator's finally block. Its failure is recorded and
                    // joined with any earlier failure.
                    await source.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    RecordCleanup(error, source);
                    failure = JoinStreamFailures(failure, error);
                }
            }
            Task? abort;
            lock (_sync)
            {
                // From here on, StopDelivery and retirement no longer cancel the sources, which
                // are disposed below.
                _settled = true;
                abort = _abort;
            }
            if (abort != null)
            {
                try
                {
                    await abort.ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    RecordCleanup(error, _sourceStop);
                }
            }
            lock (_sync)
            {
                // Joins every recorded cleanup failure into the result, including those recorded
                // by the generator's finally block.
                foreach (var cleanupFailure in _cleanupFailures)
                    failure = JoinStreamFailures(failure, cleanupFailure);
            }
            _sourceStop.Dispose();
            _deliveryStop.Dispose();
            // Release the submitted request and strong facade reference before the lifecycle
            // coordinator can retire.
            request = null!;
            // The owner is told before the channel and Completion finish, so a cleanup failure has
            // set the release flag before any waiter resumes.
            owner.StreamSettled(this);
            owner = null!;
            // Completing the channel with the failure lets the reader's wait rethrow it.
            // Completion gives the same failure to drains and to retirement.
            Events.Writer.TryComplete(failure);
            _completion.TrySetResult(failure);
        }
    }
}
