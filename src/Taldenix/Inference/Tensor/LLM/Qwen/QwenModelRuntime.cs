/*
 * Wraps one TensorSharp ModelService that serves a Qwen pack. LoadAsync opens the main GGUF and
 * any companions to validate them, check they are not truncated and compute cache bytes per token.
 * It then closes them and loads through the service, passing the draft path in an environment
 * variable under a process-wide lock. Once loaded, ApplyGrammar, StreamAsync and
 * EstimatePromptTokens use the service's model and tokenizer, and Unload clears the model and the
 * usable-context figure.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;
using Microsoft.Extensions.Logging.Abstractions;
using TensorSharp.Models.Architecture;
using TensorSharp.Runtime;
using TensorSharp.Runtime.Grammar;
using TensorSharp.Runtime.Scheduling;
using TensorSharp.Runtime.Speculative;
using TensorSharp.Server;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

internal sealed class QwenModelRuntime : IQwenModelRuntime
{
    private readonly ModelService _service = new(NullLogger<ModelService>.Instance);
    /// <summary>
    /// Set only after a successful load; ContextLength hides it while the service reports no
    /// context tokens.
    /// </summary>
    private int? _usableContext;
    public int? ContextLength => _service.ContextTokens > 0 ? _usableContext : null;
    public string? LoadedBackend => _service.LoadedBackend;
    public string? Architecture => _service.Architecture;
    /// <summary>
    /// Recomputed on every read from the currently loaded model and backend.
    /// </summary>
    public TensorExpertPlacement? ExpertPlacement => QwenExpertPlacement.From(_service.Model, _service.LoadedBackend);
    public bool VisionEncoderLoaded => _service.Model is IVisionCapableModel { IsVisionEncoderLoaded: true };

    /// <summary>TSP reads its speculative draft from a process-global environment variable, so two engines
    /// loading with different drafts must not overlap. It sets it only for the load and clears it after.</summary>
    private static readonly Lock DraftEnvironment = new();

    public Task LoadAsync(TensorModelPackDefinition definition, TensorModelPackLease lease,
        string backend, CancellationToken cancellationToken) => Task.Run(() =>
    {
        string main = lease.GetRequiredArtifact("model");
        string? vision = lease.Artifacts.GetValueOrDefault("vision-projector");
        string? draft = lease.Artifacts.GetValueOrDefault("mtp-draft");
        long bytesPerToken;
        // Companions are disposed in the finally clause even when validation throws; the main
        // checkpoint is disposed by its using block.
        var companions = new Dictionary<string, GgufFile>(StringComparer.Ordinal);
        try
        {
            using (var checkpoint = new GgufFile(main))
            {
                if (vision is not null)
                    companions.Add("vision-projector", new(vision));
                if (draft is not null)
                    companions.Add("mtp-draft", new(draft));
                QwenModelCompatibility.ValidateCheckpoint(checkpoint, companions, definition);
                checkpoint.ThrowIfTruncated();
                foreach (GgufFile companion in companions.Values)
                    companion.ThrowIfTruncated();
                // Computed while the checkpoint is still open, because the file is closed before
                // the service loads the model.
                bytesPerToken = QwenContextFit.CacheBytesPerToken(checkpoint.Metadata,
                    QwenModelCompatibility.ArchitectureOf(checkpoint.Metadata));
            }
        }
        finally
        {
            foreach (GgufFile companion in companions.Values)
                companion.Dispose();
        }
        // The last cancellation check; once LoadModel starts the load is not interrupted.
        cancellationToken.ThrowIfCancellationRequested();

        // Each draft model needs its own processor, so the scheduler configuration travels with the runtime.
        // The long-lived runtime keeps its speculation configuration after this one load finishes.
        _service.SchedulerConfigOverride = draft is null
            ? null
            : SchedulerConfig.FromEnvironment().WithSpeculation(new() { Enabled = true });
        // The set, load and clear all happen inside the lock, and the finally clause clears the
        // variable even when LoadModel throws.
        using (DraftEnvironment.EnterScope())
        {
            try
            {
                Environment.SetEnvironmentVariable("TS_SPEC_DRAFT_MODEL", draft);
                _service.LoadModel(main, vision, backend);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TS_SPEC_DRAFT_MODEL", null);
            }
        }
        // A draft that fails to activate unloads the model that did load, so the runtime is never
        // left holding a main model without its requested draft.
        if (_service.DraftHeadActivationError is { } draftHeadError)
        {
            _service.UnloadModel();
            throw new InvalidOperationException(draftHeadError);
        }
        // Uses the service's context tokens, the currently spare bytes and the per-token cache
        // cost measured above.
        _usableContext = QwenContextFit.Usable(_service.ContextTokens, QwenContextFit.SpareBytes(), bytesPerToken);
    }, cancellationToken);

    /// <summary>
    /// Mutates the passed sampling config. When the architecture defines a trigger for the thinking
    /// mode, the JSON grammar only takes effect after that trigger text has appeared.
    /// </summary>
    public void ApplyGrammar(SamplingConfig sampling, StructuredOutputFormat format, bool enableThinking)
    {
        GrammarConstraint constraint = GrammarLibrary.NewConstraint(
            GrammarLibrary.ForJsonSchema(format.SchemaJson, _service.Model.Tokenizer), _service.Model.Tokenizer);
        string? trigger = OutputParserFactory.GrammarActivationTrigger(_service.Architecture, enableThinking);
        if (trigger is not null)
            constraint.ActivateAfter(trigger, closeTag: true);
        sampling.Grammar = constraint;
    }

    public IAsyncEnumerable<ChatStreamUpdate> StreamAsync(ChatSession session,
        List<ChatMessage> messages, int maxTokens, SamplingConfig sampling, List<ToolFunction>? tools,
        bool enableThinking, CancellationToken cancellationToken) =>
        _service.ChatStreamWithMetricsAsync(session, messages, maxTokens, cancellationToken, sampling, tools, enableThinking);

    /// <summary>
    /// Renders the prompt the same way chat does, preferring a registered protocol over the GGUF
    /// chat template, then counts the tokens. It needs a loaded model.
    /// </summary>
    public int? EstimatePromptTokens(List<ChatMessage> messages, List<ToolFunction>? tools, bool enableThinking)
    {
        string architecture = _service.Architecture;
        string prompt = ChatProtocolRegistry.For(architecture) is { } protocol
            ? protocol.Render(new(messages, true, architecture, tools, enableThinking, null, null))
            : ChatTemplate.RenderFromGgufTemplate(_service.ChatTemplate, messages, true, architecture, tools, enableThinking);
        return _service.Model.Tokenizer.Encode(prompt, false).Count;
    }

    public void Unload()
    {
        // Clearing the usable context as well keeps ContextLength null until the next load.
        _service.UnloadModel();
        _usableContext = null;
    }

    public void Dispose() => _service.Dispose();
}
