/*
 * Converts capability overrides between the library's LlmCapabilityOverrides and the SDK's
 * LlmCapabilityOverrides, in both directions. Each nullable field stays null when unset and
 * otherwise passes its value through that field's own ToSdk or ToLibrary overload in this partial
 * class. ReasoningLevels goes through Set with a per-item mapper. MaxStopSequences and
 * MaxContextTokens are copied without conversion. Only the SDK-to-library direction passes
 * extension data to RejectUnmapped before it builds the result.
 */
using System;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    /// <summary>
    /// Builds a new SDK object field by field from the library object and keeps no state, so the
    /// result depends only on the input and the overloads it calls.
    /// </summary>
    internal static LlmCapabilityOverrides ToSdk(Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides value)
    {
        // A null argument throws ArgumentNullException here, before any field is read, rather than
        // failing later on the first property access.
        ArgumentNullException.ThrowIfNull(value);
        // The pattern "X is null ? null : ToSdk(X.Value)" keeps an unset field unset instead of
        // turning it into a default value. For example, a null SupportsStreaming stays null, while
        // MaxContextTokens of 128000 arrives as 128000 because it is assigned directly. A new
        // field added to either type must be added here and in ToLibrary, or it is silently left
        // null.
        return new LlmCapabilityOverrides { SupportsStreaming = value.SupportsStreaming is null ? null : ToSdk(value.SupportsStreaming.Value), SupportsStreamingUsage = value.SupportsStreamingUsage is null ? null : ToSdk(value.SupportsStreamingUsage.Value), SupportsUsageDeltas = value.SupportsUsageDeltas is null ? null : ToSdk(value.SupportsUsageDeltas.Value), SupportsReasoningText = value.SupportsReasoningText is null ? null : ToSdk(value.SupportsReasoningText.Value), SupportsModelListing = value.SupportsModelListing is null ? null : ToSdk(value.SupportsModelListing.Value), SupportsAccountUsage = value.SupportsAccountUsage is null ? null : ToSdk(value.SupportsAccountUsage.Value), SupportsJsonSchema = value.SupportsJsonSchema is null ? null : ToSdk(value.SupportsJsonSchema.Value), SupportsJsonObject = value.SupportsJsonObject is null ? null : ToSdk(value.SupportsJsonObject.Value), ReasoningLevels = value.ReasoningLevels is null ? null : Set(value.ReasoningLevels, static item => ToSdk(item)), SupportsTemperature = value.SupportsTemperature is null ? null : ToSdk(value.SupportsTemperature.Value), SupportsTopP = value.SupportsTopP is null ? null : ToSdk(value.SupportsTopP.Value), SupportsTopK = value.SupportsTopK is null ? null : ToSdk(value.SupportsTopK.Value), SupportsSeed = value.SupportsSeed is null ? null : ToSdk(value.SupportsSeed.Value), SupportsPresencePenalty = value.SupportsPresencePenalty is null ? null : ToSdk(value.SupportsPresencePenalty.Value), SupportsFrequencyPenalty = value.SupportsFrequencyPenalty is null ? null : ToSdk(value.SupportsFrequencyPenalty.Value), MaxStopSequences = value.MaxStopSequences, SupportsToolUse = value.SupportsToolUse is null ? null : ToSdk(value.SupportsToolUse.Value), SupportsAgentSessions = value.SupportsAgentSessions is null ? null : ToSdk(value.SupportsAgentSessions.Value), SupportsAgentToolUse = value.SupportsAgentToolUse is null ? null : ToSdk(value.SupportsAgentToolUse.Value), SupportsAgentTurnInstructions = value.SupportsAgentTurnInstructions is null ? null : ToSdk(value.SupportsAgentTurnInstructions.Value), SupportsPromptImages = value.SupportsPromptImages is null ? null : ToSdk(value.SupportsPromptImages.Value), SupportsPromptDocuments = value.SupportsPromptDocuments is null ? null : ToSdk(value.SupportsPromptDocuments.Value), SupportsToolResultImages = value.SupportsToolResultImages is null ? null : ToSdk(value.SupportsToolResultImages.Value), SupportsToolResultDocuments = value.SupportsToolResultDocuments is null ? null : ToSdk(value.SupportsToolResultDocuments.Value), MaxContextTokens = value.MaxContextTokens, SupportsServiceTiers = value.SupportsServiceTiers is null ? null : ToSdk(value.SupportsServiceTiers.Value) };
    }

    /// <summary>
    /// Mirrors ToSdk field for field. Converting one way and then back should give the same field
    /// values for every field both methods copy.
    /// </summary>
    internal static Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides ToLibrary(LlmCapabilityOverrides value)
    {
        // Throws ArgumentNullException on a null argument before ExtensionData is touched.
        ArgumentNullException.ThrowIfNull(value);
        // Passes ExtensionData, together with the type name for use in any error, to
        // RejectUnmapped. Because this runs before the object initializer, any check it makes ends
        // the call before a library object is created.
        RejectUnmapped(value.ExtensionData, nameof(LlmCapabilityOverrides));
        // Uses the same null-preserving pattern as ToSdk, calling ToLibrary overloads in its
        // place. ReasoningLevels is mapped item by item through Set when present, and a null set
        // stays null.
        return new Taldenix.Inference.Connect.LLM.LlmCapabilityOverrides { SupportsStreaming = value.SupportsStreaming is null ? null : ToLibrary(value.SupportsStreaming.Value), SupportsStreamingUsage = value.SupportsStreamingUsage is null ? null : ToLibrary(value.SupportsStreamingUsage.Value), SupportsUsageDeltas = value.SupportsUsageDeltas is null ? null : ToLibrary(value.SupportsUsageDeltas.Value), SupportsReasoningText = value.SupportsReasoningText is null ? null : ToLibrary(value.SupportsReasoningText.Value), SupportsModelListing = value.SupportsModelListing is null ? null : ToLibrary(value.SupportsModelListing.Value), SupportsAccountUsage = value.SupportsAccountUsage is null ? null : ToLibrary(value.SupportsAccountUsage.Value), SupportsJsonSchema = value.SupportsJsonSchema is null ? null : ToLibrary(value.SupportsJsonSchema.Value), SupportsJsonObject = value.SupportsJsonObject is null ? null : ToLibrary(value.SupportsJsonObject.Value), ReasoningLevels = value.ReasoningLevels is null ? null : Set(value.ReasoningLevels, static item => ToLibrary(item)), SupportsTemperature = value.SupportsTemperature is null ? null : ToLibrary(value.SupportsTemperature.Value), SupportsTopP = value.SupportsTopP is null ? null : ToLibrary(value.SupportsTopP.Value), SupportsTopK = value.SupportsTopK is null ? null : ToLibrary(value.SupportsTopK.Value), SupportsSeed = value.SupportsSeed is null ? null : ToLibrary(value.SupportsSeed.Value), SupportsPresencePenalty = value.SupportsPresencePenalty is null ? null : ToLibrary(value.SupportsPresencePenalty.Value), SupportsFrequencyPenalty = value.SupportsFrequencyPenalty is null ? null : ToLibrary(value.SupportsFrequencyPenalty.Value), MaxStopSequences = value.MaxStopSequences, SupportsToolUse = value.SupportsToolUse is null ? null : ToLibrary(value.SupportsToolUse.Value), SupportsAgentSessions = value.SupportsAgentSessions is null ? null : ToLibrary(value.SupportsAgentSessions.Value), SupportsAgentToolUse = value.SupportsAgentToolUse is null ? null : ToLibrary(value.SupportsAgentToolUse.Value), SupportsAgentTurnInstructions = value.SupportsAgentTurnInstructions is null ? null : ToLibrary(value.SupportsAgentTurnInstructions.Value), SupportsPromptImages = value.SupportsPromptImages is null ? null : ToLibrary(value.SupportsPromptImages.Value), SupportsPromptDocuments = value.SupportsPromptDocuments is null ? null : ToLibrary(value.SupportsPromptDocuments.Value), SupportsToolResultImages = value.SupportsToolResultImages is null ? null : ToLibrary(value.SupportsToolResultImages.Value), SupportsToolResultDocuments = value.SupportsToolResultDocuments is null ? null : ToLibrary(value.SupportsToolResultDocuments.Value), MaxContextTokens = value.MaxContextTokens, SupportsServiceTiers = value.SupportsServiceTiers is null ? null : ToLibrary(value.SupportsServiceTiers.Value) };
    }
}
