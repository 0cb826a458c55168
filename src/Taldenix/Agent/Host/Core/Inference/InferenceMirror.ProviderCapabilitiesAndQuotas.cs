/*
 * Converts inference contract values between the published SDK types and the internal library
 * types, with one ToSdk and ToLibrary pair per type. Objects are rebuilt field by field, and
 * nested values, lists and sets go through the matching overloads, so one call converts a whole
 * message or capability tree. Enum-like values map member by member. Toward the SDK, any unmatched
 * value goes through UnknownWire and Parse. Toward the library, only the known lowercase strings
 * are accepted and anything else throws InferenceContractException. Every ToLibrary object
 * conversion passes the SDK object's ExtensionData to RejectUnmapped before it builds anything.
 */
using AttachmentSdk = Taldenix.Agent.Sdk.Inference;
using AttachmentLibrary = Taldenix.Inference.Common.LLM;
using ProviderSdk = Taldenix.Agent.Sdk.Inference;
using ProviderLibrary = Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>Internal bidirectional mirror between published and internal contracts.</summary>
internal static partial class InferenceMirror
{
    /// <summary>
    /// Builds the SDK message from the library one. Role and Content go through the constructor,
    /// and each nested piece goes through the ToSdk overload chosen by the static type of that
    /// piece or its items.
    /// </summary>
    internal static ProviderSdk.LlmChatMessage ToSdk(ProviderLibrary.LlmChatMessage value)
    {
        // Only the message itself is checked here. A null ContinuationState stays null rather than
        // being converted, and null or empty collections are left to the List helper.
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmChatMessage(value.Role, value.Content)
        {
            ContinuationState = value.ContinuationState is null ? null : ToSdk(value.ContinuationState),
            OmittedAttachments = List(value.OmittedAttachments, item => ToSdk(item)),
            Attachments = List(value.Attachments, item => ToSdk(item)),
            ToolCalls = List(value.ToolCalls, item => ToSdk(item)),
            ToolResults = List(value.ToolResults, item => ToSdk(item))
        };
    }

    /// <summary>
    /// Reverse of the message conversion above. The two methods must set the same properties,
    /// because a property left out of an object initializer keeps its default, and it would be lost
    /// in that direction without any error.
    /// </summary>
    internal static ProviderLibrary.LlmChatMessage ToLibrary(ProviderSdk.LlmChatMessage value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // This runs before any nested conversion, so the outer message's extension data reaches
        // RejectUnmapped before any child of the message is converted.
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmChatMessage));
        return new ProviderLibrary.LlmChatMessage(value.Role, value.Content)
        {
            ContinuationState = value.ContinuationState is null ? null : ToLibrary(value.ContinuationState),
            OmittedAttachments = List(value.OmittedAttachments, item => ToLibrary(item)),
            Attachments = List(value.Attachments, item => ToLibrary(item)),
            ToolCalls = List(value.ToolCalls, item => ToLibrary(item)),
            ToolResults = List(value.ToolResults, item => ToLibrary(item))
        };
    }

    /// <summary>
    /// Maps a library enum to the SDK value. The named members map one to one. Any other numeric
    /// value, such as one produced by a cast, is not rejected here; it goes through UnknownWire and
    /// then the SDK type's Parse.
    /// </summary>
    internal static ProviderSdk.LlmCompactionSide ToSdk(ProviderLibrary.LlmCompactionSide value)
    {
        return value switch
        {
            ProviderLibrary.LlmCompactionSide.Host => ProviderSdk.LlmCompactionSide.Host,
            ProviderLibrary.LlmCompactionSide.Provider => ProviderSdk.LlmCompactionSide.Provider,
            _ => ProviderSdk.LlmCompactionSide.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Matches the SDK value's string exactly and case-sensitively. "host" maps to Host, while
    /// "Host" or "HOST" falls to the default arm and throws InferenceContractException, which names
    /// the type and the offending string. This is stricter than the ToSdk direction, whose own
    /// switch never throws.
    /// </summary>
    internal static ProviderLibrary.LlmCompactionSide ToLibrary(ProviderSdk.LlmCompactionSide value)
    {
        return value.Value switch
        {
            "host" => ProviderLibrary.LlmCompactionSide.Host,
            "provider" => ProviderLibrary.LlmCompactionSide.Provider,
            _ => throw new ProviderSdk.InferenceContractException("LlmCompactionSide", value.Value)
        };
    }

    /// <summary>
    /// Nullable lift of the pair above: null maps to null, and otherwise the non-null overload
    /// decides. The same pattern repeats for each enum-like type below.
    /// </summary>
    internal static ProviderSdk.LlmCompactionSide? ToSdk(ProviderLibrary.LlmCompactionSide? value) => value is null ? null : ToSdk(value.Value);

    internal static ProviderLibrary.LlmCompactionSide? ToLibrary(ProviderSdk.LlmCompactionSide? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// The three named members map across. Anything else goes through UnknownWire and Parse, as
    /// with the compaction side.
    /// </summary>
    internal static ProviderSdk.LlmContextMeasurementSource ToSdk(ProviderLibrary.LlmContextMeasurementSource value)
    {
        return value switch
        {
            ProviderLibrary.LlmContextMeasurementSource.Unknown => ProviderSdk.LlmContextMeasurementSource.Unknown,
            ProviderLibrary.LlmContextMeasurementSource.Estimated => ProviderSdk.LlmContextMeasurementSource.Estimated,
            ProviderLibrary.LlmContextMeasurementSource.Mixed => ProviderSdk.LlmContextMeasurementSource.Mixed,
            _ => ProviderSdk.LlmContextMeasurementSource.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Accepts only "unknown", "estimated" and "mixed". Every other string throws
    /// InferenceContractException carrying the type name and the raw value.
    /// </summary>
    internal static ProviderLibrary.LlmContextMeasurementSource ToLibrary(ProviderSdk.LlmContextMeasurementSource value)
    {
        return value.Value switch
        {
            "unknown" => ProviderLibrary.LlmContextMeasurementSource.Unknown,
            "estimated" => ProviderLibrary.LlmContextMeasurementSource.Estimated,
            "mixed" => ProviderLibrary.LlmContextMeasurementSource.Mixed,
            _ => throw new ProviderSdk.InferenceContractException("LlmContextMeasurementSource", value.Value)
        };
    }

    internal static ProviderSdk.LlmContextMeasurementSource? ToSdk(ProviderLibrary.LlmContextMeasurementSource? value) => value is null ? null : ToSdk(value.Value);

    internal static ProviderLibrary.LlmContextMeasurementSource? ToLibrary(ProviderSdk.LlmContextMeasurementSource? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Copies a credit balance field by field. Only Observation is converted, through its own
    /// overload, and a null Observation stays null. Remaining, Unit, HasCredits, ExpiresAt and the
    /// other fields are assigned as they are. No check is made that they agree, so IsUnlimited true
    /// alongside a Remaining value passes through unchanged.
    /// </summary>
    internal static ProviderSdk.LlmCreditBalance ToSdk(ProviderLibrary.LlmCreditBalance value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmCreditBalance()
        {
            Observation = value.Observation is null ? null : ToSdk(value.Observation),
            Id = value.Id,
            DisplayName = value.DisplayName,
            Remaining = value.Remaining,
            Unit = value.Unit,
            HasCredits = value.HasCredits,
            IsUnlimited = value.IsUnlimited,
            ExpiresAt = value.ExpiresAt,
            IsApproximate = value.IsApproximate
        };
    }

    /// <summary>
    /// Mirror of the credit balance conversion. The extension data is checked first, and then the
    /// same fields are copied.
    /// </summary>
    internal static ProviderLibrary.LlmCreditBalance ToLibrary(ProviderSdk.LlmCreditBalance value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmCreditBalance));
        return new ProviderLibrary.LlmCreditBalance()
        {
            Observation = value.Observation is null ? null : ToLibrary(value.Observation),
            Id = value.Id,
            DisplayName = value.DisplayName,
            Remaining = value.Remaining,
            Unit = value.Unit,
            HasCredits = value.HasCredits,
            IsUnlimited = value.IsUnlimited,
            ExpiresAt = value.ExpiresAt,
            IsApproximate = value.IsApproximate
        };
    }

    /// <summary>
    /// Converts the file operation matrix. Each of the seven operations, from Upload to PublicUrls,
    /// is mapped through the ToSdk overload that matches its property type. An unexpected value in
    /// one of them therefore follows that overload's own handling rather than failing here.
    /// </summary>
    internal static ProviderSdk.LlmFileCapabilities ToSdk(ProviderLibrary.LlmFileCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmFileCapabilities
        {
            Upload = ToSdk(value.Upload),
            List = ToSdk(value.List),
            Get = ToSdk(value.Get),
            Download = ToSdk(value.Download),
            Delete = ToSdk(value.Delete),
            TextDownload = ToSdk(value.TextDownload),
            PublicUrls = ToSdk(value.PublicUrls)
        };
    }

    /// <summary>
    /// The extension data is checked before any of the seven operations is converted. An exception
    /// from any one conversion leaves the caller with no capabilities object at all.
    /// </summary>
    internal static ProviderLibrary.LlmFileCapabilities ToLibrary(ProviderSdk.LlmFileCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmFileCapabilities));
        return new ProviderLibrary.LlmFileCapabilities
        {
            Upload = ToLibrary(value.Upload),
            List = ToLibrary(value.List),
            Get = ToLibrary(value.Get),
            Download = ToLibrary(value.Download),
            Delete = ToLibrary(value.Delete),
            TextDownload = ToLibrary(value.TextDownload),
            PublicUrls = ToLibrary(value.PublicUrls)
        };
    }

    /// <summary>
    /// Rebuilds the omitted attachment through its positional constructor. Only Kind needs
    /// converting; FileName, Index and ToolCallId are copied. The argument order here has to match
    /// the constructor's parameter order.
    /// </summary>
    internal static ProviderSdk.LlmOmittedAttachment ToSdk(ProviderLibrary.LlmOmittedAttachment value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmOmittedAttachment(ToSdk(value.Kind), value.FileName, value.Index, value.ToolCallId);
    }

    /// <summary>
    /// Same positional mapping in reverse, after the extension data check. If converting Kind
    /// throws, the whole attachment fails before anything is constructed.
    /// </summary>
    internal static ProviderLibrary.LlmOmittedAttachment ToLibrary(ProviderSdk.LlmOmittedAttachment value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmOmittedAttachment));
        return new ProviderLibrary.LlmOmittedAttachment(ToLibrary(value.Kind), value.FileName, value.Index, value.ToolCallId);
    }

    /// <summary>
    /// Maps a three-way support flag. Supported, Unsupported and Unknown are distinct, so Unknown
    /// is carried across as its own value rather than folded into unsupported.
    /// </summary>
    internal static ProviderSdk.LlmOperationSupport ToSdk(ProviderLibrary.LlmOperationSupport value)
    {
        return value switch
        {
            ProviderLibrary.LlmOperationSupport.Supported => ProviderSdk.LlmOperationSupport.Supported,
            ProviderLibrary.LlmOperationSupport.Unsupported => ProviderSdk.LlmOperationSupport.Unsupported,
            ProviderLibrary.LlmOperationSupport.Unknown => ProviderSdk.LlmOperationSupport.Unknown,
            _ => ProviderSdk.LlmOperationSupport.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Maps "supported", "unsupported" and "unknown" back. Any other string, for example "yes",
    /// throws InferenceContractException.
    /// </summary>
    internal static ProviderLibrary.LlmOperationSupport ToLibrary(ProviderSdk.LlmOperationSupport value)
    {
        return value.Value switch
        {
            "supported" => ProviderLibrary.LlmOperationSupport.Supported,
            "unsupported" => ProviderLibrary.LlmOperationSupport.Unsupported,
            "unknown" => ProviderLibrary.LlmOperationSupport.Unknown,
            _ => throw new ProviderSdk.InferenceContractException("LlmOperationSupport", value.Value)
        };
    }

    internal static ProviderSdk.LlmOperationSupport? ToSdk(ProviderLibrary.LlmOperationSupport? value) => value is null ? null : ToSdk(value.Value);

    internal static ProviderLibrary.LlmOperationSupport? ToLibrary(ProviderSdk.LlmOperationSupport? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Converts the full provider capability record. Most flags go through the ToSdk overload for
    /// their property type. ReasoningLevels, ServiceTiers and HostedTools are rebuilt item by item
    /// with Set. AgentCounts and MaxStopSequences are copied as they are, with no conversion or
    /// range check.
    /// </summary>
    internal static ProviderSdk.LlmProviderCapabilities ToSdk(ProviderLibrary.LlmProviderCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmProviderCapabilities
        {
            OutputLimitEnforcement = ToSdk(value.OutputLimitEnforcement),
            SupportsStreaming = ToSdk(value.SupportsStreaming),
            SupportsStreamingUsage = ToSdk(value.SupportsStreamingUsage),
            SupportsUsageDeltas = ToSdk(value.SupportsUsageDeltas),
            SupportsReasoningText = ToSdk(value.SupportsReasoningText),
            SupportsModelListing = ToSdk(value.SupportsModelListing),
            SupportsAccountUsage = ToSdk(value.SupportsAccountUsage),
            SupportsJsonSchema = ToSdk(value.SupportsJsonSchema),
            SupportsJsonObject = ToSdk(value.SupportsJsonObject),
            PromptCache = ToSdk(value.PromptCache),
            SupportsExplicitCache = ToSdk(value.SupportsExplicitCache),
            ReasoningLevels = Set(value.ReasoningLevels, item => ToSdk(item)),
            ServiceTiers = Set(value.ServiceTiers, item => ToSdk(item)),
            AgentCounts = value.AgentCounts,
            SupportsTemperature = ToSdk(value.SupportsTemperature),
            SupportsTopP = ToSdk(value.SupportsTopP),
            SupportsTopK = ToSdk(value.SupportsTopK),
            SupportsSeed = ToSdk(value.SupportsSeed),
            SupportsPresencePenalty = ToSdk(value.SupportsPresencePenalty),
            SupportsFrequencyPenalty = ToSdk(value.SupportsFrequencyPenalty),
            MaxStopSequences = value.MaxStopSequences,
            SupportsToolUse = ToSdk(value.SupportsToolUse),
            SupportsShellTools = ToSdk(value.SupportsShellTools),
            Tools = ToSdk(value.Tools),
            HostedTools = Set(value.HostedTools, item => ToSdk(item)),
            SupportsAgentSessions = ToSdk(value.SupportsAgentSessions),
            SupportsAgentToolUse = ToSdk(value.SupportsAgentToolUse),
            SupportsAgentTurnInstructions = ToSdk(value.SupportsAgentTurnInstructions),
            Agent = ToSdk(value.Agent),
            SupportsPromptImages = ToSdk(value.SupportsPromptImages),
            SupportsPromptDocuments = ToSdk(value.SupportsPromptDocuments),
            SupportsFileReferences = ToSdk(value.SupportsFileReferences),
            Files = ToSdk(value.Files)
        };
    }

    /// <summary>
    /// Same property list as the ToSdk version, converted with ToLibrary. Any nested conversion
    /// that throws abandons the whole record. For example, an unrecognised string in any enum-like
    /// flag here makes that overload throw InferenceContractException, and no capabilities object
    /// is returned.
    /// </summary>
    internal static ProviderLibrary.LlmProviderCapabilities ToLibrary(ProviderSdk.LlmProviderCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Checked on the outer record, before any of its properties is converted.
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmProviderCapabilities));
        return new ProviderLibrary.LlmProviderCapabilities
        {
            OutputLimitEnforcement = ToLibrary(value.OutputLimitEnforcement),
            SupportsStreaming = ToLibrary(value.SupportsStreaming),
            SupportsStreamingUsage = ToLibrary(value.SupportsStreamingUsage),
            SupportsUsageDeltas = ToLibrary(value.SupportsUsageDeltas),
            SupportsReasoningText = ToLibrary(value.SupportsReasoningText),
            SupportsModelListing = ToLibrary(value.SupportsModelListing),
            SupportsAccountUsage = ToLibrary(value.SupportsAccountUsage),
            SupportsJsonSchema = ToLibrary(value.SupportsJsonSchema),
            SupportsJsonObject = ToLibrary(value.SupportsJsonObject),
            PromptCache = ToLibrary(value.PromptCache),
            SupportsExplicitCache = ToLibrary(value.SupportsExplicitCache),
            ReasoningLevels = Set(value.ReasoningLevels, item => ToLibrary(item)),
            ServiceTiers = Set(value.ServiceTiers, item => ToLibrary(item)),
            AgentCounts = value.AgentCounts,
            SupportsTemperature = ToLibrary(value.SupportsTemperature),
            SupportsTopP = ToLibrary(value.SupportsTopP),
            SupportsTopK = ToLibrary(value.SupportsTopK),
            SupportsSeed = ToLibrary(value.SupportsSeed),
            SupportsPresencePenalty = ToLibrary(value.SupportsPresencePenalty),
            SupportsFrequencyPenalty = ToLibrary(value.SupportsFrequencyPenalty),
            MaxStopSequences = value.MaxStopSequences,
            SupportsToolUse = ToLibrary(value.SupportsToolUse),
            SupportsShellTools = ToLibrary(value.SupportsShellTools),
            Tools = ToLibrary(value.Tools),
            HostedTools = Set(value.HostedTools, item => ToLibrary(item)),
            SupportsAgentSessions = ToLibrary(value.SupportsAgentSessions),
            SupportsAgentToolUse = ToLibrary(value.SupportsAgentToolUse),
            SupportsAgentTurnInstructions = ToLibrary(value.SupportsAgentTurnInstructions),
            Agent = ToLibrary(value.Agent),
            SupportsPromptImages = ToLibrary(value.SupportsPromptImages),
            SupportsPromptDocuments = ToLibrary(value.SupportsPromptDocuments),
            SupportsFileReferences = ToLibrary(value.SupportsFileReferences),
            Files = ToLibrary(value.Files)
        };
    }

    /// <summary>
    /// Maps quota state. Unknown, Available and Exhausted map across, and other values go to
    /// UnknownWire and Parse.
    /// </summary>
    internal static ProviderSdk.LlmQuotaState ToSdk(ProviderLibrary.LlmQuotaState value)
    {
        return value switch
        {
            ProviderLibrary.LlmQuotaState.Unknown => ProviderSdk.LlmQuotaState.Unknown,
            ProviderLibrary.LlmQuotaState.Available => ProviderSdk.LlmQuotaState.Available,
            ProviderLibrary.LlmQuotaState.Exhausted => ProviderSdk.LlmQuotaState.Exhausted,
            _ => ProviderSdk.LlmQuotaState.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Accepts only the exact lowercase strings, so "Exhausted" with a capital letter throws.
    /// </summary>
    internal static ProviderLibrary.LlmQuotaState ToLibrary(ProviderSdk.LlmQuotaState value)
    {
        return value.Value switch
        {
            "unknown" => ProviderLibrary.LlmQuotaState.Unknown,
            "available" => ProviderLibrary.LlmQuotaState.Available,
            "exhausted" => ProviderLibrary.LlmQuotaState.Exhausted,
            _ => throw new ProviderSdk.InferenceContractException("LlmQuotaState", value.Value)
        };
    }

    /// <summary>
    /// Lets an absent quota state stay absent in the SDK direction rather than being turned into
    /// Unknown.
    /// </summary>
    internal static ProviderSdk.LlmQuotaState? ToSdk(ProviderLibrary.LlmQuotaState? value) => value is null ? null : ToSdk(value.Value);

    internal static ProviderLibrary.LlmQuotaState? ToLibrary(ProviderSdk.LlmQuotaState? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Copies a quota window. UsedFraction and RemainingFraction are copied separately rather than
    /// one being derived from the other, so a window reporting 0.25 used and 0.5 remaining is
    /// passed on unchanged. Only Observation and State are converted.
    /// </summary>
    internal static ProviderSdk.LlmQuotaWindow ToSdk(ProviderLibrary.LlmQuotaWindow value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new ProviderSdk.LlmQuotaWindow
        {
            Observation = value.Observation is null ? null : ToSdk(value.Observation),
            Id = value.Id,
            DisplayName = value.DisplayName,
            MeterId = value.MeterId,
            UsedFraction = value.UsedFraction,
            RemainingFraction = value.RemainingFraction,
            Limit = value.Limit,
            Used = value.Used,
            Remaining = value.Remaining,
            Unit = value.Unit,
            WindowDuration = value.WindowDuration,
            ResetsAt = value.ResetsAt,
            State = ToSdk(value.State),
            IsApproximate = value.IsApproximate
        };
    }

    /// <summary>
    /// Reverse copy after the extension data check. State goes through ToLibrary, so an
    /// unrecognised state string throws even when every numeric field is valid.
    /// </summary>
    internal static ProviderLibrary.LlmQuotaWindow ToLibrary(ProviderSdk.LlmQuotaWindow value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(ProviderSdk.LlmQuotaWindow));
        return new ProviderLibrary.LlmQuotaWindow
        {
            Observation = value.Observation is null ? null : ToLibrary(value.Observation),
            Id = value.Id,
            DisplayName = value.DisplayName,
            MeterId = value.MeterId,
            UsedFraction = value.UsedFraction,
            RemainingFraction = value.RemainingFraction,
            Limit = value.Limit,
            Used = value.Used,
            Remaining = value.Remaining,
            Unit = value.Unit,
            WindowDuration = value.WindowDuration,
            ResetsAt = value.ResetsAt,
            State = ToLibrary(value.State),
            IsApproximate = value.IsApproximate
        };
    }

    /// <summary>
    /// Maps the four named tiers across. Auto stays its own value and is not resolved to a concrete
    /// tier here.
    /// </summary>
    internal static ProviderSdk.LlmServiceTier ToSdk(ProviderLibrary.LlmServiceTier value)
    {
        return value switch
        {
            ProviderLibrary.LlmServiceTier.Auto => ProviderSdk.LlmServiceTier.Auto,
            ProviderLibrary.LlmServiceTier.Economy => ProviderSdk.LlmServiceTier.Economy,
            ProviderLibrary.LlmServiceTier.Standard => ProviderSdk.LlmServiceTier.Standard,
            ProviderLibrary.LlmServiceTier.Fast => ProviderSdk.LlmServiceTier.Fast,
            _ => ProviderSdk.LlmServiceTier.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Accepts "auto", "economy", "standard" and "fast" exactly. Any other string, for example
    /// "priority", throws InferenceContractException naming LlmServiceTier.
    /// </summary>
    internal static ProviderLibrary.LlmServiceTier ToLibrary(ProviderSdk.LlmServiceTier value)
    {
        return value.Value switch
        {
            "auto" => ProviderLibrary.LlmServiceTier.Auto,
            "economy" => ProviderLibrary.LlmServiceTier.Economy,
            "standard" => ProviderLibrary.LlmServiceTier.Standard,
            "fast" => ProviderLibrary.LlmServiceTier.Fast,
            _ => throw new ProviderSdk.InferenceContractException("LlmServiceTier", value.Value)
        };
    }
}
