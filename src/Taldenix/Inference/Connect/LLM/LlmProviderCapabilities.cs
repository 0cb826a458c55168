using System.Collections.Frozen;
using System.Linq;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Native operations and protocol facets supported by a normalized LLM provider.
/// </summary>
public sealed record LlmProviderCapabilities
{
    /// <summary>
    /// Gets how the provider enforces an explicitly supplied output-token limit.
    /// </summary>
    public LlmOutputLimitEnforcement OutputLimitEnforcement { get; init; }

    /// <summary>
    /// Gets a value indicating whether response streaming is implemented.
    /// </summary>
    public InferenceSupport SupportsStreaming { get; init; }

    /// <summary>
    /// Gets a value indicating whether streamed response-end usage metadata is implemented.
    /// </summary>
    public InferenceSupport SupportsStreamingUsage { get; init; }

    /// <summary>
    /// Gets a value indicating whether unfinalized usage may retract or replace earlier values.
    /// </summary>
    public InferenceSupport SupportsUsageDeltas { get; init; }

    /// <summary>
    /// Gets a value indicating whether assistant content may contain visible reasoning text.
    /// </summary>
    public InferenceSupport SupportsReasoningText { get; init; }

    /// <summary>
    /// Gets a value indicating whether normalized model listing is implemented.
    /// </summary>
    public InferenceSupport SupportsModelListing { get; init; }

    /// <summary>
    /// Gets a value indicating whether account or organization usage is implemented.
    /// </summary>
    public InferenceSupport SupportsAccountUsage { get; init; }

    /// <summary>
    /// Gets a value indicating whether schema-constrained response formats are implemented.
    /// </summary>
    public InferenceSupport SupportsJsonSchema { get; init; }

    /// <summary>
    /// Gets a value indicating whether generic JSON-object response formats are implemented.
    /// </summary>
    public InferenceSupport SupportsJsonObject { get; init; }

    /// <summary>
    /// Gets the managed prompt-cache capabilities, including unsupported gaps.
    /// </summary>
    public LlmPromptCacheCapabilities PromptCache { get; init; } = new();

    /// <summary>
    /// Gets a value indicating whether explicit prompt-cache controls are available.
    /// </summary>
    public InferenceSupport SupportsExplicitCache { get; init; }

    /// <summary>
    /// Gets the supported normalized reasoning levels.
    /// </summary>
    public IReadOnlySet<LlmReasoningLevel> ReasoningLevels { get; init; }
        = FrozenSet<LlmReasoningLevel>.Empty;

    /// <summary>
    /// Gets a value indicating whether reasoning controls are implemented.
    /// </summary>
    public InferenceSupport SupportsReasoning =>
        ReasoningLevels.Count > 0
            ? ReasoningLevels.Any(level => level > LlmReasoningLevel.None)
                ? InferenceSupport.Supported
                : InferenceSupport.Unsupported
            : InferenceSupport.Unsupported;

    /// <summary>
    /// Gets the supported normalized service-tier preferences.
    /// </summary>
    public IReadOnlySet<LlmServiceTier> ServiceTiers { get; init; }
        = FrozenSet<LlmServiceTier>.Empty;

    /// <summary>
    /// Gets the supported parallel model candidate counts.
    /// </summary>
    public IReadOnlyList<int> AgentCounts { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Gets a value indicating whether the sampling temperature control is implemented.
    /// </summary>
    public InferenceSupport SupportsTemperature { get; init; }

    /// <summary>
    /// This flag is carried unchanged by Apply. No override can set or clear it.
    /// </summary>
    internal bool SamplingOnlyWithoutReasoning { get; init; }

    /// <summary>
    /// Gets a value indicating whether nucleus sampling is implemented.
    /// </summary>
    public InferenceSupport SupportsTopP { get; init; }

    /// <summary>
    /// Gets a value indicating whether top-K sampling is implemented.
    /// </summary>
    public InferenceSupport SupportsTopK { get; init; }

    /// <summary>
    /// Gets a value indicating whether deterministic seeding is implemented.
    /// </summary>
    public InferenceSupport SupportsSeed { get; init; }

    /// <summary>
    /// Gets a value indicating whether the presence penalty is implemented.
    /// </summary>
    public InferenceSupport SupportsPresencePenalty { get; init; }

    /// <summary>
    /// Gets a value indicating whether the frequency penalty is implemented.
    /// </summary>
    public InferenceSupport SupportsFrequencyPenalty { get; init; }

    /// <summary>
    /// Gets the maximum number of stop sequences accepted in one request.
    /// </summary>
    public int MaxStopSequences { get; init; }

    /// <summary>
    /// Gets a value indicating whether function tool use is implemented.
    /// </summary>
    public InferenceSupport SupportsToolUse { get; init; }

    /// <summary>
    /// Gets a value indicating whether persistent shell tool sessions are implemented.
    /// </summary>
    public InferenceSupport SupportsShellTools { get; init; }

    /// <summary>
    /// Gets detailed structured tool-calling support.
    /// </summary>
    public LlmToolCapabilities Tools { get; init; } = new();

    /// <summary>
    /// Gets the hosted tools accepted by this provider.
    /// </summary>
    public IReadOnlySet<LlmHostedToolKind> HostedTools
    {
        // The init accessor below stores a frozen copy, so later changes to the caller's set are
        // not seen here.
        get;
        init => field = value.ToFrozenSet();
    } = FrozenSet<LlmHostedToolKind>.Empty;

    /// <summary>
    /// Tool history is never altered by Apply and carries over from the provider's declaration.
    /// </summary>
    internal LlmToolHistory ToolHistory { get; init; }

    /// <summary>
    /// Gets a value indicating whether agent session operations are implemented.
    /// </summary>
    public InferenceSupport SupportsAgentSessions { get; init; }

    /// <summary>
    /// Gets a value indicating whether turns can be constrained to declared function tools.
    /// </summary>
    public InferenceSupport SupportsAgentToolUse { get; init; }

    /// <summary>
    /// Gets a value indicating whether ephemeral per-turn system instructions are implemented.
    /// </summary>
    public InferenceSupport SupportsAgentTurnInstructions { get; init; }

    /// <summary>
    /// Gets the provider's declared agent operation set.
    /// </summary>
    public LlmAgentCapabilities Agent { get; init; } = new();

    /// <summary>
    /// Gets a value indicating whether image prompt parts are implemented.
    /// </summary>
    public InferenceSupport SupportsPromptImages { get; init; }

    /// <summary>
    /// Gets a value indicating whether document prompt parts are implemented.
    /// </summary>
    public InferenceSupport SupportsPromptDocuments { get; init; }

    /// <summary>
    /// Gets a value indicating whether remote URL prompt parts are implemented.
    /// </summary>
    public InferenceSupport SupportsFileReferences { get; init; }

    /// <summary>
    /// Gets the hosted file-handling capabilities.
    /// </summary>
    public LlmFileCapabilities Files { get; init; } = new();

    /// <summary>
    /// Apply narrows this with the caller's tool-result image and document overrides. The agent
    /// operation set gets the same narrowing when sessions remain enabled.
    /// </summary>
    internal LlmRichContentSupported RichContentSupported { get; init; } = new();

    /// <summary>
    /// Applies caller limitations and contradiction checks without enabling unimplemented behavior.
    /// </summary>
    /// <param name="overrides">Optional caller-supplied limitations.</param>
    public LlmProviderCapabilities Apply(LlmCapabilityOverrides? overrides)
    {
        // A negative limit on either the provider or the override fails here, before any other
        // check. Zero is accepted and passes through unchanged.
        if (MaxStopSequences < 0 || overrides?.MaxStopSequences is < 0)
        {
            // The parameter name points at the overrides even when the negative value came from
            // the provider's own declaration.
            throw new ArgumentOutOfRangeException(nameof(overrides),
                "The stop-sequence limit cannot be negative.");
        }

        // The agent operation set is validated even when no overrides are given, so a
        // contradictory provider declaration fails on every call.
        Agent.Validate();
        // These calls are made only for their exceptions, so invalid agent overrides fail before
        // any copy is built. The agent-session calls are repeated in the copy below, where their
        // return values are used.
        Restrict(overrides?.SupportsAgentSessions, SupportsAgentSessions);
        // A request to support agent tool use is rejected here when the provider marks it
        // Unsupported, whatever the session setting.
        Restrict(overrides?.SupportsAgentToolUse, SupportsAgentToolUse);
        // This follows the same rule as agent tool use: a request to support turn instructions
        // fails when the provider marks them Unsupported.
        Restrict(overrides?.SupportsAgentTurnInstructions, SupportsAgentTurnInstructions);
        // Agent tool use, turn instructions and any declared agent operation depend on the session
        // lane. This is checked twice: once for the provider's own declaration and once for the
        // caller's request, so that an override cannot switch sessions off while switching a
        // dependent feature on.
        if (SupportsAgentSessions == InferenceSupport.Unsupported &&
            (SupportsAgentToolUse == InferenceSupport.Supported ||
             SupportsAgentTurnInstructions == InferenceSupport.Supported || !Agent.IsNone) ||
            overrides?.SupportsAgentSessions == InferenceSupport.Unsupported &&
            (overrides.SupportsAgentToolUse == InferenceSupport.Supported ||
                overrides.SupportsAgentTurnInstructions == InferenceSupport.Supported))
        {
            // This exception is raised before any copy is made, so a failed call leaves no
            // partially applied capabilities.
            throw new ArgumentException(
                "Agent operations require an enabled agent session lane.");
        }

        // With no overrides, the same instance is returned, not a copy, once the checks above have
        // passed.
        if (overrides is null)
        {
            // Returning this relies on the record being immutable through init-only properties.
            return this;
        }

        // Apart from the agent lanes, each override replaces the provider value as given, except
        // that the support flags from streaming through tool use keep a provider Unsupported
        // value. Properties not listed here, such as prompt cache, explicit
        // cache, service tiers, agent counts, shell tools, hosted tools, tool history and files,
        // always carry over unchanged.
        return this with
        {
            SupportsStreaming = Narrow(overrides.SupportsStreaming, SupportsStreaming),
            SupportsStreamingUsage = Narrow(overrides.SupportsStreamingUsage, SupportsStreamingUsage),
            SupportsUsageDeltas = Narrow(overrides.SupportsUsageDeltas, SupportsUsageDeltas),
            SupportsReasoningText = Narrow(overrides.SupportsReasoningText, SupportsReasoningText),
            SupportsModelListing = Narrow(overrides.SupportsModelListing, SupportsModelListing),
            SupportsAccountUsage = Narrow(overrides.SupportsAccountUsage, SupportsAccountUsage),
            SupportsJsonSchema = Narrow(overrides.SupportsJsonSchema, SupportsJsonSchema),
            SupportsJsonObject = Narrow(overrides.SupportsJsonObject, SupportsJsonObject),
            ReasoningLevels = overrides.ReasoningLevels ?? ReasoningLevels,
            SupportsTemperature = Narrow(overrides.SupportsTemperature, SupportsTemperature),
            SupportsTopP = Narrow(overrides.SupportsTopP, SupportsTopP),
            SupportsTopK = Narrow(overrides.SupportsTopK, SupportsTopK),
            SupportsSeed = Narrow(overrides.SupportsSeed, SupportsSeed),
            SupportsPresencePenalty = Narrow(overrides.SupportsPresencePenalty, SupportsPresencePenalty),
            SupportsFrequencyPenalty = Narrow(overrides.SupportsFrequencyPenalty, SupportsFrequencyPenalty),
            MaxStopSequences = overrides.MaxStopSequences ?? MaxStopSequences,
            SupportsToolUse = Narrow(overrides.SupportsToolUse, SupportsToolUse),
            Tools = overrides.SupportsToolUse == InferenceSupport.Unsupported
                ? new()
                : Tools,
            SupportsAgentSessions =
                Restrict(overrides.SupportsAgentSessions, SupportsAgentSessions),
            SupportsAgentToolUse = Intersect(
                Restrict(overrides.SupportsAgentSessions, SupportsAgentSessions),
                Restrict(overrides.SupportsAgentToolUse, SupportsAgentToolUse)),
            SupportsAgentTurnInstructions = Intersect(
                Restrict(overrides.SupportsAgentSessions, SupportsAgentSessions),
                Restrict(overrides.SupportsAgentTurnInstructions,
                    SupportsAgentTurnInstructions)),
            Agent = Restrict(overrides.SupportsAgentSessions,
                    SupportsAgentSessions) == InferenceSupport.Unsupported
                    ? new()
                    : Agent with
                    {
                        RichContentSupported = Agent.RichContentSupported.Restrict(
                            overrides.SupportsToolResultImages,
                            overrides.SupportsToolResultDocuments),
                    },
            SupportsPromptImages = overrides.SupportsPromptImages ?? SupportsPromptImages,
            SupportsPromptDocuments = overrides.SupportsPromptDocuments ?? SupportsPromptDocuments,
            RichContentSupported = RichContentSupported.Restrict(
                overrides.SupportsToolResultImages,
                overrides.SupportsToolResultDocuments),
        };
    }

    /// <summary>
    /// Combines two support values with Unsupported taking precedence, then None, so the result is
    /// Supported only when both are Supported. For example, Supported with None gives None, and
    /// None with Unsupported gives Unsupported.
    /// </summary>
    internal static InferenceSupport Intersect(InferenceSupport first,
        InferenceSupport second) => first == InferenceSupport.Unsupported ||
        second == InferenceSupport.Unsupported
            ? InferenceSupport.Unsupported
            : first == InferenceSupport.Unsupported || second == InferenceSupport.Unsupported
                ? InferenceSupport.Unsupported
                : InferenceSupport.Supported;

    /// <summary>
    /// Resolves one caller override against the implemented value. A null request keeps the
    /// implemented value, and a request may narrow support but never turn an Unsupported capability
    /// into Supported.
    /// </summary>
    private static InferenceSupport Restrict(InferenceSupport? requested,
        InferenceSupport implemented)
    {
        if (requested == InferenceSupport.Supported &&
            implemented == InferenceSupport.Unsupported)
        {
            throw new ArgumentException(
                "Capability overrides cannot enable unimplemented agent operations.");
        }

        // A caller may set Unsupported or None over a Supported value, and may raise None to
        // Supported, since only Unsupported is guarded.
        return requested ?? implemented;
    }

    /// <summary>
    /// Resolves one caller override, keeping an implemented Unsupported value as it is.
    /// </summary>
    private static InferenceSupport Narrow(InferenceSupport? requested,
        InferenceSupport implemented) => implemented == InferenceSupport.Unsupported
            ? implemented
            : requested ?? implemented;
}
