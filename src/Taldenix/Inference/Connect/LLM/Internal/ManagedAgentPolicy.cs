/*
 * Sets the fixed capability set and the context-accounting rules for a managed LLM agent.
 * Normalize fills in default iteration and tool-concurrency limits and clamps the operator's
 * context cap to the model's window. Account pads an estimate that is not entirely
 * provider-reported with a fixed margin, then derives the window, reserve, free input and
 * compaction need from CompactionLimits. Status runs Account and copies its results into a status
 * record with the context revision.
 */
using System;
using Taldenix.Inference.Common;

namespace Taldenix.Inference.Connect.LLM.Internal;

static class ManagedAgentPolicy
{
    /// <summary>
    /// Token padding added to every estimate that is not entirely provider-reported.
    /// </summary>
    internal const long EstimateMargin = 300;

    public static LlmAgentCapabilities Capabilities { get; } = new()
    {
        ContextImport               = LlmAgentContextImport.Structured,
        SupportsContextCapture      = InferenceSupport.Supported,
        SupportsContextReplacement  = InferenceSupport.Supported,
        SupportsContextStatus       = InferenceSupport.Supported,
        SupportsCompactionHandoff   = InferenceSupport.Supported,
        SupportsCompactNow          = InferenceSupport.Supported,
        SupportsSteering            = InferenceSupport.Supported,
        SupportsSteeringAttachments = InferenceSupport.Supported,
        SupportsInterrupt           = InferenceSupport.Supported,
        RichContentSupported        = RichContentRoutes.Responses
    };

    internal static LlmAgentExecutionOptions Normalize(LlmAgentExecutionOptions options, LlmModel model)
    {
        var policy = options.ContextPolicy;
        // Zero, negative or null caps become null, meaning no operator cap; e.g. operator 200000
        // with model 128000 gives 128000, while no operator cap stays null even when the model has
        // a window.
        var operatorLimit = policy.MaxContextTokens is > 0 ? policy.MaxContextTokens : null;
        long? effectiveLimit = operatorLimit;
        if (effectiveLimit is { } requested && model?.MaxContextTokens is { } contextLimit)
            effectiveLimit = Math.Min(requested, contextLimit);

        var normalized = options with
        {
            MaxModelIterations = options.MaxModelIterations > 0 ? options.MaxModelIterations : 32,
            MaxConcurrentTools = options.MaxConcurrentTools > 0 ? options.MaxConcurrentTools : 4
        };

        normalized = normalized with { ContextPolicy = policy with
        {
            MaxContextTokens = effectiveLimit,
            ReservedOutputTokens = policy.ReservedOutputTokens is > 0 ? policy.ReservedOutputTokens : null
        } };
        return normalized;
    }

    public static LlmAgentContextStatus Status(
        string modelId, long revision, ContextEstimate? used, LlmAgentContextPolicy policy,
        LlmModel? model, long? learnedLimit)
    {
        var accounting = Account(modelId, used, policy, model, learnedLimit);
        return new LlmAgentContextStatus
        {
            ModelId = modelId,
            ContextRevision = revision,
            MaxContextTokens = accounting.MaxContextTokens,
            UsedContextTokens = accounting.UsedContextTokens,
            ReservedOutputTokens = accounting.ReservedOutputTokens,
            AvailableInputTokens = accounting.AvailableInputTokens,
            NeedsCompaction = accounting.NeedsCompaction,
            Source = accounting.Source
        };
    }

    internal static ContextEstimate WithMargin(ContextEstimate estimate)
    {
        if (estimate.EntirelyReported)
            return estimate;
        // checked makes an overflowing sum throw OverflowException instead of wrapping to a
        // negative count.
        return estimate with { Tokens = checked(estimate.Tokens + EstimateMargin) };
    }

    public static LlmRequestAccounting Account(string modelId, ContextEstimate? estimate, LlmAgentContextPolicy policy, LlmModel? model, long? learnedLimit)
    {
        // The margin is applied here, so the used tokens reported by Status already include it.
        estimate = estimate is { } used ? WithMargin(used) : null;
        var usedTokens = estimate?.Tokens;
        var limits = CompactionLimits.For(model?.MaxContextTokens, learnedLimit, model?.MaxOutputTokens, policy);
        return new()
        {
            ModelId = modelId,
            IsSupported = true,
            Diagnostic = usedTokens is null ? "Input occupancy is unknown for this projection." : null,
            ModelMaxContextTokens = model?.MaxContextTokens,
            ModelMaxOutputTokens = model?.MaxOutputTokens,
            InputBudgetTokens = limits?.UsableWindow,
            MaxContextTokens = limits?.Window,
            UsedContextTokens = usedTokens,
            ReservedOutputTokens = limits?.Reserve,
            AvailableInputTokens = limits is { } budget && usedTokens is { } tokens ? Math.Max(0, budget.UsableWindow - tokens) : null,
            NeedsCompaction = limits is { } threshold && usedTokens is { } occupancy ? occupancy >= threshold.TriggerTokens : null,
            Source = estimate is null ? LlmContextMeasurementSource.Unknown
                   : estimate.Value.IncludesProviderReport ? LlmContextMeasurementSource.Mixed
                   : LlmContextMeasurementSource.Estimated
        };
    }
}
