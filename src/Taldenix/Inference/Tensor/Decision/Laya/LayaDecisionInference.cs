/*
 * Runs a Laya decision model through ONNX Runtime behind the tensor decision interface. A caller
 * starts the engine, loads a model key, runs DecideAsync or MeasureAsync against it, and ends with
 * UnloadAsync or StopAsync. LoadAsync checks the pack definition, backend and install state, then
 * hands the real load to the lifetime object, which also gates each use, load and release. Loading
 * fills the lease, resources, configuration, meter and backend fields together, and release clears
 * them together. DecideAsync turns each question into a token sequence, runs one forward pass,
 * applies a temperature-scaled softmax and maps the probabilities onto a typed answer.
 */
using System.Diagnostics;
using System.Reflection;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Tensor.Common;
using Microsoft.ML.OnnxRuntime;

namespace Taldenix.Inference.Tensor.Decision.Laya;

/// <summary>
/// Holds at most one loaded model at a time; a second load needs an unload first, because
/// LoadCoreAsync refuses while a lease or resources are retained.
/// </summary>
public sealed class LayaDecisionInference : ITensorDecisionInference
{
    /// <summary>
    /// Supplies pack definitions, install status and the leases that keep a pack's artifacts
    /// available while loaded.
    /// </summary>
    readonly ITensorModelPackManager _packs;
    readonly ILayaModelLoader _loader;
    /// <summary>
    /// May be Default, which ResolveBackend turns into a concrete backend only at load time.
    /// </summary>
    readonly TensorBackendKind _requestedBackend;
    readonly TensorExecutionCoordinator _coordinator;
    /// <summary>
    /// True only when the constructor created the coordinator itself, so StopAsync disposes the
    /// coordinator only in that case and leaves one passed in by the caller alone.
    /// </summary>
    readonly bool _ownsCoordinator;
    readonly TensorModelLifetime _lifetime;

    /// <summary>
    /// This field and the next four are set during a successful LoadCoreAsync and reset by
    /// ReleaseOwnedModelAsync; each is null while no model is loaded.
    /// </summary>
    TensorModelPackLease? _modelLease;
    LayaModelResources? _resources;
    LayaAgentConfiguration? _configuration;
    LayaInputMeter? _meter;
    TensorBackendKind? _loadedBackend;
    /// <summary>
    /// Set inside the stop callback; ThrowIfDisposed also treats an accepted stop as disposed,
    /// before this flag is set.
    /// </summary>
    bool _disposed;

    /// <summary>
    /// Uses the default LayaModelLoader; the internal overload below takes any ILayaModelLoader
    /// instead.
    /// </summary>
    public LayaDecisionInference(
        ITensorModelPackManager packs,
        TensorBackendKind backend = TensorBackendKind.Default,
        TensorExecutionCoordinator? coordinator = null)
        : this(packs, new LayaModelLoader(), backend, coordinator) { }

    internal LayaDecisionInference(
        ITensorModelPackManager packs,
        ILayaModelLoader loader,
        TensorBackendKind backend = TensorBackendKind.Default,
        TensorExecutionCoordinator? coordinator = null)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(loader);
        _packs = packs;
        _loader = loader;
        _lifetime = new(this);
        _requestedBackend = backend;
        // A null coordinator yields a private one, and the ownership flag on the next line records
        // that case.
        _coordinator = coordinator ?? new();
        _ownsCoordinator = coordinator is null;
    }

    public InferenceImplementationDescriptor Descriptor => LayaSetup.Definition.Implementation;

    /// <summary>
    /// Reports a fixed set of question kinds; the input limit stays null until a configuration is
    /// loaded.
    /// </summary>
    public Task<DecisionCapabilities> GetCapabilitiesAsync(
        string? modelId = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        var model = _lifetime.Observation.Model;
        // The model ID is checked only while a model is observed, so before loading any ID is
        // accepted.
        if (model is not null) ValidateModelId(modelId, model);
        return Task.FromResult(new DecisionCapabilities
        {
            SupportedQuestionKinds = new HashSet<DecisionQuestionKind>
            {
                DecisionQuestionKind.Boolean,
                DecisionQuestionKind.Score,
                DecisionQuestionKind.Choice
            },
            MaximumInputTokens = _configuration?.MaximumLength,
            SupportsCalibratedConfidence = InferenceSupport.Supported,
            SupportsActionProbability = InferenceSupport.Supported
        });
    }

    /// <summary>
    /// Validates the request, enters an execution scope, then answers every question in request
    /// order inside one coordinator slot.
    /// </summary>
    public async Task<DecisionInferenceResult> DecideAsync(
        DecisionInferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);
        // From here on the scope's token is used rather than the caller's, so the lifetime can
        // cancel work it is tracking.
        await using var modelUse = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        var executionToken = modelUse.CancellationToken;
        // Each loaded field is checked separately, so an incomplete load fails with
        // ModelUnavailable or BackendUnavailable rather than a null reference.
        var resources = _resources ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable,
            "The Laya model was not loaded.");
        var configuration = _configuration ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable,
            "The Laya agent configuration was not loaded.");
        var selected = _modelLease?.Key ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable,
            "The Laya model pack was not loaded.");
        ValidateModelId(request.ModelId, selected);
        var backend = _loadedBackend ?? throw new InferenceException(
            InferenceFailureCode.BackendUnavailable, "The Laya backend was not loaded.");
        // The coordinator slot is keyed by model and backend and is held until the method returns;
        // elapsed time is measured only after it is acquired.
        await using var execution = await _coordinator.AcquireAsync(selected, backend, executionToken)
            .ConfigureAwait(false);
        var started = Stopwatch.GetTimestamp();
        var inputTokens = 0;
        var answers = new Dictionary<string, DecisionAnswer>(StringComparer.Ordinal);
        // Forward passes are synchronous, so the whole loop runs on the thread pool; the first
        // failing question aborts the remaining ones and no partial result is returned.
        await Task.Run(() =>
        {
            foreach (var question in request.Questions)
            {
                executionToken.ThrowIfCancellationRequested();
                var sequence = LayaSequenceBuilder.Build(resources.Tokenizer, request.State, question,
                    configuration.MaximumLength, configuration.MaximumHeadLength);
                // Rejects the question when the builder did not produce one marker per option, or
                // produced more options than the model can score.
                if (sequence.MarkerPositions.Length != sequence.OptionIds.Length ||
                    sequence.OptionIds.Length > resources.Model.MaximumOptions)
                {
                    throw new InferenceException(InferenceFailureCode.InvalidRequest,
                        $"Question '{question.Id}' has too many options for the Laya input window.");
                }
                // Token counts are summed across questions; an overflow throws OverflowException,
                // which is not wrapped.
                checked { inputTokens += sequence.TokenIds.Length; }
                LayaModelOutput output;
                try
                {
                    output = resources.Model.Forward(sequence, executionToken);
                    executionToken.ThrowIfCancellationRequested();
                }
                catch (Exception exception) when (exception is not OperationCanceledException
                                                  and not InferenceException)
                {
                    throw new InferenceException(InferenceFailureCode.ExecutionFailed,
                        $"Laya failed while evaluating question '{question.Id}'.", exception);
                }
                // Logits are divided by a temperature chosen by question type and option count
                // before softmax; for example logits [2, 0] with temperature 2 become [1, 0] and
                // then about [0.731, 0.269].
                var temperature = configuration.Temperature(sequence.QuestionType, sequence.OptionIds.Length);
                var probabilities = LayaOnnxModel.Softmax(output.Logits.Select(logit =>
                    (float)(logit / temperature)).ToArray());
                // Dictionary.Add would throw on a repeated ID, but ValidateRequest has already
                // required IDs to be unique.
                answers.Add(question.Id,
                    CreateAnswer(question, sequence.OptionIds, probabilities, output.ActionProbability));
            }
        }, executionToken).ConfigureAwait(false);
        return new DecisionInferenceResult
        {
            Answers = answers,
            Usage = new DecisionUsage(inputTokens, 0, inputTokens),
            Provenance = new InferenceProvenance
            {
                ImplementationId = Descriptor.Id,
                ModelId = selected.ModelId,
                ModelRevision = selected.Revision,
                Runtime = "OnnxRuntime",
                RuntimeVersion = RuntimeVersion(),
                Backend = backend.ToString(),
                Elapsed = Stopwatch.GetElapsedTime(started)
            }
        };
    }

    /// <summary>
    /// Counts input through the meter without acquiring a coordinator slot or running the model,
    /// but still needs a loaded model and a matching model ID.
    /// </summary>
    public async Task<DecisionInputMeasurement> MeasureAsync(
        DecisionInferenceRequest request,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);
        await using var modelUse = await _lifetime.EnterExecutionAsync(false, cancellationToken).ConfigureAwait(false);
        var meter = _meter ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable,
            "The Laya model was not loaded.");
        var selected = _modelLease?.Key ?? throw new InferenceException(InferenceFailureCode.ModelUnavailable,
            "The Laya model pack was not loaded.");
        ValidateModelId(request.ModelId, selected);
        var executionToken = modelUse.CancellationToken;
        return await Task.Run(() => meter.Measure(request, executionToken), executionToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Subscriptions are forwarded straight to the lifetime object, which raises the status
    /// changes.
    /// </summary>
    public event EventHandler<TensorEngineStatus>? EngineStatusChanged
    {
        add => _lifetime.EngineStatusChanged += value;
        remove => _lifetime.EngineStatusChanged -= value;
    }

    /// <summary>
    /// Does not check disposal, so the last observation stays readable after a stop.
    /// </summary>
    public Task<TensorModelObservation> GetObservationAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_lifetime.Observation);
    }

    public TensorBackendKind RequestedBackend => _requestedBackend;

    /// <summary>
    /// Does nothing once a stop has been accepted; otherwise it moves the engine through Starting
    /// to Idle with no model or backend.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_lifetime.StopAccepted) return Task.CompletedTask;
        return _lifetime.AcceptAsync(
            TensorEngineState.Starting,
            null,
            null,
            _ => Task.FromResult(new TensorEngineStatus(null, null, TensorEngineState.Idle, DateTimeOffset.UtcNow)),
            cancellationToken);
    }

    /// <summary>
    /// Performs the cheap checks on the caller's side, so a bad key, an unsupported backend or a
    /// missing install fails before any state transition is queued.
    /// </summary>
    public async Task LoadAsync(TensorModelKey model, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();
        TensorModelPackDefinition definition;
        try { definition = await _packs.GetRequiredDefinitionAsync(model, cancellationToken).ConfigureAwait(false); }
        catch (KeyNotFoundException exception)
        {
            // A missing definition surfaces as ModelUnavailable rather than KeyNotFoundException.
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, exception.Message, exception);
        }
        if (definition.Key != model)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                "The pack manager returned a different model key.");
        }
        // Compatibility failures reported as ArgumentException become UnsupportedFeature.
        try { LayaModelCompatibility.Validate(definition); }
        catch (ArgumentException exception)
        {
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, exception.Message, exception);
        }
        // Default resolves to CoreMl on macOS and Cpu elsewhere; only those two backends are
        // accepted, and the pack must also list the resolved one.
        var backend = ResolveBackend(_requestedBackend);
        if ((backend != TensorBackendKind.Cpu && backend != TensorBackendKind.CoreMl) ||
            !definition.SupportedBackends.Contains(backend))
        {
            throw new InferenceException(InferenceFailureCode.BackendUnavailable,
                $"Model pack '{model}' does not support backend '{backend}'.");
        }
        var status = await _packs.GetStatusAsync(model, cancellationToken).ConfigureAwait(false);
        if (status.State != TensorModelPackState.Installed)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                status.Detail ?? $"Model pack '{model}' is not installed.");
        }
        // The heavy load runs as the Loading transition's callback, with the token the lifetime
        // passes to it.
        await _lifetime.AcceptAsync(
            TensorEngineState.Loading,
            model,
            backend,
            token => LoadCoreAsync(model, backend, token),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs the load inside a load scope; any failure after the lease is acquired releases
    /// everything loaded so far before the exception surfaces.
    /// </summary>
    private async Task<TensorEngineStatus> LoadCoreAsync(
        TensorModelKey model,
        TensorBackendKind backend,
        CancellationToken cancellationToken)
    {
        using var loading = await _lifetime.EnterLoadAsync(cancellationToken).ConfigureAwait(false);
        // Thrown before the try block, so this error is neither cleaned up nor mapped to an
        // InferenceException.
        if (_resources is not null || _modelLease is not null)
            throw new InvalidOperationException("Unload the retained Laya resources before loading another model.");
        TensorModelPackLease lease;
        try { lease = await _packs.AcquireAsync(model, cancellationToken).ConfigureAwait(false); }
        catch (TensorModelPackException exception)
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable, exception.Message, exception);
        }
        // The lease is stored before it is checked so that the catch block's cleanup disposes it
        // if the key check or a later step fails.
        _modelLease = lease;
        try
        {
            if (lease.Key != model)
            {
                throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                    "The pack lease identifies a different model.");
            }
            var configuration = await LayaAgentConfiguration
                .LoadAsync(lease.GetRequiredArtifact("agent-config"), cancellationToken)
                .ConfigureAwait(false);
            var resources = await _loader.LoadAsync(lease, backend, configuration, cancellationToken)
                .ConfigureAwait(false);
            // Resources are stored before the cancellation check, so a cancellation here still
            // disposes them through cleanup.
            _resources = resources;
            cancellationToken.ThrowIfCancellationRequested();
            _configuration = configuration;
            _meter = new(resources.Tokenizer, configuration);
            _loadedBackend = backend;
            // The lifetime is marked loaded only after every field is set, so a use that sees a
            // loaded model finds all fields present.
            _lifetime.MarkLoaded(model, backend);
            return new(model, backend, TensorEngineState.Ready, DateTimeOffset.UtcNow);
        }
        catch (Exception exception)
        {
            // Cleanup runs first; if it also fails, both exceptions are thrown together and the
            // original is not mapped.
            try { await ReleaseOwnedModelAsync().ConfigureAwait(false); }
            catch (Exception cleanupException)
            {
                throw new AggregateException("Laya loading and model cleanup failed.",
                    exception, cleanupException);
            }
            // Cancellation and existing InferenceExceptions keep their type; out-of-memory maps to
            // CapacityExhausted, invalid data or JSON to ModelCorrupt, and anything else to
            // BackendUnavailable.
            if (exception is OperationCanceledException or InferenceException) throw;
            throw new InferenceException(exception is OutOfMemoryException
                ? InferenceFailureCode.CapacityExhausted
                : exception is InvalidDataException or System.Text.Json.JsonException
                    ? InferenceFailureCode.ModelCorrupt
                    : InferenceFailureCode.BackendUnavailable,
                $"ONNX Runtime could not load Laya on backend '{backend}'.", exception);
        }
    }

    /// <summary>
    /// Queues a terminal Unloading transition tagged with the currently observed model and backend,
    /// which ends in Unloaded with no model.
    /// </summary>
    public Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var observed = _lifetime.Observation;
        return _lifetime.AcceptAsync(
            TensorEngineState.Unloading,
            observed.Model,
            observed.Backend,
            async token =>
            {
                await ReleaseModelAsync(token).ConfigureAwait(false);
                return new TensorEngineStatus(null, null, TensorEngineState.Unloaded, DateTimeOffset.UtcNow);
            },
            cancellationToken,
            terminal: true);
    }

    /// <summary>
    /// A second call after a stop is accepted returns at once; the stop callback releases the
    /// model, sets the disposed flag, disposes an owned coordinator and then the lifetime itself.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_lifetime.StopAccepted) return Task.CompletedTask;
        var observed = _lifetime.Observation;
        return _lifetime.AcceptAsync(
            TensorEngineState.Stopping,
            observed.Model,
            observed.Backend,
            async token =>
            {
                await ReleaseModelAsync(token).ConfigureAwait(false);
                _disposed = true;
                if (_ownsCoordinator) _coordinator.Dispose();
                _lifetime.Dispose();
                return new TensorEngineStatus(null, null, TensorEngineState.Stopped, DateTimeOffset.UtcNow);
            },
            cancellationToken,
            terminal: true,
            finishStop: true);
    }

    /// <summary>
    /// Waits for the lifetime to go idle after the stop, so in-flight work has finished when
    /// disposal returns.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        await _lifetime.WhenIdleAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The unload scope may be null; the release runs either way, and the scope is disposed only
    /// when one was obtained.
    /// </summary>
    async Task ReleaseModelAsync(CancellationToken urgency)
    {
        var unloading = await _lifetime.EnterUnloadAsync(urgency).ConfigureAwait(false);
        try { await ReleaseOwnedModelAsync().ConfigureAwait(false); }
        finally { if (unloading is not null) unloading.Dispose(); }
    }

    /// <summary>
    /// Disposes the resources and the lease and resets every loaded field; with nothing loaded it
    /// only resets the fields and marks the lifetime unloaded.
    /// </summary>
    async Task ReleaseOwnedModelAsync()
    {
        _resources?.Dispose();
        _resources = null;
        _configuration = null;
        _meter = null;
        if (_modelLease is not null)
        {
            await _modelLease.DisposeAsync().ConfigureAwait(false);
            _modelLease = null;
        }
        _loadedBackend = null;
        _lifetime.MarkUnloaded();
    }

    /// <summary>
    /// Builds the typed answer from the softmax output; every reported probability is rounded,
    /// while the argmax and expected score use the unrounded values.
    /// </summary>
    static DecisionAnswer CreateAnswer(
        DecisionQuestion question,
        string[] optionIds,
        float[] probabilities,
        float actionProbability)
    {
        var confidence = Confidence(probabilities);
        switch (question)
        {
            // The choice is the option with the highest probability, and probabilities are paired
            // with option IDs by position.
            case ChoiceDecisionQuestion:
                var choice = new ChoiceDecisionAnswer
                {
                    QuestionId = question.Id,
                    ChoiceId = optionIds[MaximumIndex(probabilities)],
                    Probabilities = optionIds.Zip(probabilities)
                        .ToDictionary(item => item.First, item => Round(item.Second), StringComparer.Ordinal),
                    Confidence = Round(confidence),
                    ActionProbability = Round(actionProbability)
                };
                return choice;
            // The score is the expected level index, so probabilities [0.2, 0.5, 0.3] give 0×0.2 +
            // 1×0.5 + 2×0.3 = 1.1, and levels map to probabilities by position.
            case ScoreDecisionQuestion score:
                return new ScoreDecisionAnswer
                {
                    QuestionId = question.Id,
                    Score = Round(probabilities.Select((probability, index) =>
                        probability * index).Sum()),
                    Legend = score.Levels.ToDictionary(level => level.Id, level => level.Description,
                        StringComparer.Ordinal),
                    Probabilities = score.Levels.Zip(probabilities).ToDictionary(item => item.First.Id,
                        item => Round(item.Second), StringComparer.Ordinal),
                    Confidence = Round(confidence),
                    ActionProbability = Round(actionProbability)
                };
            // Index 1 is the true option, and a tie answers true; confidence is the larger side,
            // so a true probability of 0.3 gives false with confidence 0.7.
            case BooleanDecisionQuestion:
                return new BooleanDecisionAnswer
                {
                    QuestionId = question.Id,
                    Value = probabilities[1] >= probabilities[0],
                    TrueProbability = Round(probabilities[1]),
                    Confidence = Round(Math.Max(probabilities[1], 1 - probabilities[1])),
                    ActionProbability = Round(actionProbability)
                };
            default: throw new ArgumentOutOfRangeException(nameof(question));
        }
    }

    /// <summary>
    /// Rejects an undefined state, an empty question list, blank or repeated IDs compared
    /// ordinally, blank instructions and unknown question types, then checks choices and levels.
    /// </summary>
    internal static void ValidateRequest(DecisionInferenceRequest request)
    {
        if (request.State.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            throw new InferenceException(InferenceFailureCode.InvalidRequest, "Decision state is required.");
        if (request.Questions.Count == 0)
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                "At least one decision question is required.");
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var question in request.Questions)
        {
            if (string.IsNullOrWhiteSpace(question.Id) || !identifiers.Add(question.Id))
            {
                throw new InferenceException(InferenceFailureCode.InvalidRequest,
                    "Decision question IDs must be non-empty and unique.");
            }
            if (string.IsNullOrWhiteSpace(question.Instructions))
            {
                throw new InferenceException(InferenceFailureCode.InvalidRequest,
                    $"Question '{question.Id}' must include instructions.");
            }
            switch (question)
            {
                case ChoiceDecisionQuestion choice:
                    ValidateChoices(choice);
                    break;
                case ScoreDecisionQuestion score:
                    ValidateLevels(score);
                    break;
                case BooleanDecisionQuestion:
                    break;
                default:
                    throw new InferenceException(InferenceFailureCode.UnsupportedFeature,
                        $"Question '{question.Id}' has an unsupported typed question implementation.");
            }
        }
    }

    /// <summary>
    /// Requires at least one choice, with every choice ID non-blank and all IDs distinct under
    /// ordinal comparison.
    /// </summary>
    static void ValidateChoices(ChoiceDecisionQuestion question)
    {
        if (question.Choices.Count == 0 || question.Choices.Any(choice => string.IsNullOrWhiteSpace(choice.Id)) ||
            question.Choices.Select(choice => choice.Id).Distinct(StringComparer.Ordinal).Count() !=
            question.Choices.Count)
        {
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                $"Choice question '{question.Id}' requires at least one choice with a unique, non-empty ID.");
        }
    }

    /// <summary>
    /// Requires at least two levels, each with a non-blank ID and description, and all IDs
    /// distinct.
    /// </summary>
    static void ValidateLevels(ScoreDecisionQuestion question)
    {
        if (question.Levels.Count < 2 || question.Levels.Any(level =>
                string.IsNullOrWhiteSpace(level.Id) || string.IsNullOrWhiteSpace(level.Description)) ||
            question.Levels.Select(level => level.Id).Distinct(StringComparer.Ordinal).Count() !=
            question.Levels.Count)
        {
            throw new InferenceException(InferenceFailureCode.InvalidRequest,
                $"Score question '{question.Id}' requires at least two levels with unique IDs and descriptions.");
        }
    }

    /// <summary>
    /// A null model ID matches any loaded model; otherwise the ID must equal the selected key's ID
    /// exactly.
    /// </summary>
    static void ValidateModelId(string? modelId, TensorModelKey selected)
    {
        if (modelId is not null && !string.Equals(modelId, selected.ModelId, StringComparison.Ordinal))
        {
            throw new InferenceException(InferenceFailureCode.ModelUnavailable,
                $"Model '{modelId}' is not bound to this Laya runtime.");
        }
    }

    internal static TensorBackendKind ResolveBackend(TensorBackendKind backend) =>
        backend == TensorBackendKind.Default
            ? OperatingSystem.IsMacOS() ? TensorBackendKind.CoreMl : TensorBackendKind.Cpu
            : backend;

    /// <summary>
    /// Confidence is one minus entropy divided by its maximum, ln n; [0.5, 0.5] gives 0 and [1, 0]
    /// gives 1, while fewer than two probabilities count as certain.
    /// </summary>
    static double Confidence(ReadOnlySpan<float> probabilities)
    {
        if (probabilities.Length < 2) return 1;
        double entropy = 0;
        foreach (var probability in probabilities)
            entropy -= probability * Math.Log(Math.Max(probability, 1e-12f));
        return Math.Clamp(1 - entropy / Math.Log(probabilities.Length), 0, 1);
    }

    /// <summary>
    /// Ties keep the earliest index, and an empty span returns 0.
    /// </summary>
    static int MaximumIndex(ReadOnlySpan<float> values)
    {
        var index = 0;
        for (var i = 1; i < values.Length; i++) if (values[i] > values[index]) index = i;
        return index;
    }

    /// <summary>
    /// Rounds to four decimals, sending exact midpoints to the even digit.
    /// </summary>
    static double Round(double value) => Math.Round(value, 4, MidpointRounding.ToEven);

    /// <summary>
    /// Prefers ONNX Runtime's informational version, then its assembly version, and otherwise
    /// reports "unknown".
    /// </summary>
    static string RuntimeVersion() =>
        typeof(InferenceSession).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
        typeof(InferenceSession).Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>
    /// Throws as soon as a stop is accepted, even before the stop callback has set the disposed
    /// flag.
    /// </summary>
    void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed || _lifetime.StopAccepted, this);
}
