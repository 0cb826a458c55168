using System.Collections.Frozen;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.LLM;

/// <summary>Request for a completed LLM invocation.</summary>
public sealed record LlmInferenceRequest
{
    /// <summary>Loaded inference resources selected by the pipeline executor.</summary>
    public IInferenceResourceAccess? Resources { get; init;}

    /// <summary>Returns the record type name without member values.</summary>
    public override string ToString() => "LlmInferenceRequest";

    /// <summary>Prior deterministic continuation state, when this invocation was rebound.</summary>
    public LlmUnboundContinuationState? UnboundContinuationState { get; init;}

    /// <summary>Provider model identifier.</summary>
    public required string ModelId { get; init;}

    /// <summary>Optional system/developer instructions.</summary>
    public string? Instructions { get; init;}

    /// <summary>Ordered conversation and tool-result messages.</summary>
    public IReadOnlyList<LlmMessage> Messages { get; init;} = [];

    /// <summary>Optional sampling temperature.</summary>
    public double? Temperature { get; init;}

    /// <summary>Optional generated-token cap.</summary>
    public int? MaxOutputTokens { get; init;}

    /// <summary>Optional nucleus-sampling probability mass.</summary>
    public double? TopP { get; init;}

    /// <summary>Optional top-k sampling limit. Anthropic-compatible VLLM supports this; OpenAI Chat does not.</summary>
    public int? TopK { get; init;}

    /// <summary>Optional deterministic sampling seed where supported.</summary>
    public int? Seed { get; init;}

    /// <summary>Optional presence penalty where supported.</summary>
    public double? PresencePenalty { get; init;}

    /// <summary>Optional frequency penalty where supported.</summary>
    public double? FrequencyPenalty { get; init;}

    /// <summary>Optional provider stop sequences. Empty emits no stop-sequence field.</summary>
    public IReadOnlyList<string> StopSequences { get; init;} = [];

    /// <summary>Optional normalized internal reasoning level. Omit unless program policy needs it.</summary>
    public LlmReasoningLevel? ReasoningLevel { get; init;}

    /// <summary>Optional provider-native structured output schema or object contract.</summary>
    public LlmStructuredOutputRequest? StructuredOutput { get; init;}

    /// <summary>Client-executed tools available to the model for this invocation.</summary>
    public IReadOnlyList<LlmClientToolDefinition> Tools { get; init;} = [];

    /// <summary>Hosted tools available to the provider loop for this invocation.</summary>
    public IReadOnlyList<LlmHostedTool> HostedTools { get; init;} = [];

    /// <summary>Optional provider hosted-tool turn cap.</summary>
    public int? MaxHostedTurns { get; init;}

    /// <summary>Tool-choice policy for this invocation.</summary>
    public LlmToolChoice? ToolChoice { get; init;}

    /// <summary>Whether tool calls may run in parallel. Null omits backend-default parallelism.</summary>
    public bool? AllowParallelToolCalls { get; init;}

    /// <summary>Optional stable conversation or session identity where the selected family supports one.</summary>
    public string? ConversationKey { get; init;}

    /// <summary>Optional prompt-cache hint.</summary>
    public LlmPromptCacheHint? PromptCache { get; init;}

    /// <summary>Optional explicit cache-content reference, distinct from Anthropic multi-breakpoint cache hints.</summary>
    public LlmExplicitCacheReference? ExplicitCache { get; init;}

    /// <summary>Outbound-only provider-family controls for rare extension fields.</summary>
    public LlmProviderControls? ProviderControls { get; init;}
}

/// <summary>AI inference usage totals for one completed response.</summary>
public sealed record LlmUsage
{
    /// <summary>
    /// Backing store for the filtered hosted-tool map, needed because the init accessor rewrites
    /// its input. It is null when the service reported no per-kind counts.
    /// </summary>
    private readonly IReadOnlyDictionary<LlmHostedToolKind, int>? _hostedToolCalls;

    /// <summary>Creates an inference usage record.</summary>
    public LlmUsage(int? InputTokens, int? OutputTokens, int? TotalTokens)
    {
        // The token counts are stored as given, so unlike the hosted-tool counts below, a negative
        // token value is not dropped here.
        this.InputTokens = InputTokens;
        this.OutputTokens = OutputTokens;
        this.TotalTokens = TotalTokens;
    }

    /// <summary>Input/prompt tokens.</summary>
    public int? InputTokens { get; init;}

    /// <summary>Output/completion tokens.</summary>
    public int? OutputTokens { get; init;}

    /// <summary>Total tokens.</summary>
    public int? TotalTokens { get; init;}

    /// <summary>Cached input/cache-read tokens when reported.</summary>
    public int? CachedInputTokens { get; init;}

    /// <summary>Cache-write/cache-creation input tokens when reported.</summary>
    public int? CacheWriteInputTokens { get; init;}

    /// <summary>Reasoning output tokens when reported.</summary>
    public int? ReasoningOutputTokens { get; init;}

    /// <summary>Provider-reported cost in US dollars when the family reports cost usage.</summary>
    public decimal? ProviderReportedCostUsd { get; init;}

    /// <summary>Provider hosted-tool invocation counts by kind.</summary>
    public IReadOnlyDictionary<LlmHostedToolKind, int>? HostedToolCalls
    {
        // Returns the stored, already filtered map rather than whatever the caller passed in.
        get => _hostedToolCalls;
        // Drops every pair whose count is negative and keeps the rest, so {WebSearch: 2,
        // CodeExecution: -1} becomes {WebSearch: 2}. A null input stays null, while an input with
        // only negative counts becomes an empty map rather than null. The frozen copy means later
        // changes to the caller's dictionary do not show through this record.
        init => _hostedToolCalls = value?.Where(static pair => pair.Value >= 0).ToFrozenDictionary();
    }

    /// <summary>Provider hosted-tool invocation count when a family reports an aggregate count.</summary>
    public int? HostedToolCallCount
    {
        get;
        // A negative aggregate count is stored as null, so -3 reads back as "not reported" while 0
        // is kept as a real zero. The rule applies through the initializer as well, so a
        // with-expression cannot bring a negative count back in.
        init => field = value is >= 0 ? value : null;
    }

    /// <summary>Number of hosted-tool sources used to produce the answer when reported.</summary>
    public int? HostedSourcesUsed
    {
        get;
        // Same rule as the aggregate count: negative becomes null and zero stays zero, so callers
        // only ever see null or a non-negative source count.
        init => field = value is >= 0 ? value : null;
    }

    /// <summary>Deconstructs the primary token totals.</summary>
    public void Deconstruct(out int? InputTokens, out int? OutputTokens, out int? TotalTokens)
    {
        // Gives back only the three primary totals, matching the constructor, so positional
        // deconstruction ignores cache, reasoning, cost and hosted-tool figures. Code that needs
        // those must read the properties by name.
        InputTokens = this.InputTokens;
        OutputTokens = this.OutputTokens;
        TotalTokens = this.TotalTokens;
    }
}
