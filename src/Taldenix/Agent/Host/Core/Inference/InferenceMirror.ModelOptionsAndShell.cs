/*
 * Converts values in both directions between the inference library's types and their mirror types
 * in the public SDK. It covers model option enums, prompt cache capabilities, remote MCP and
 * social search tools, resource attachments, shell calls, results and outcomes, and tool calls.
 * Library enums map to SDK values that carry a wire string, and the reverse direction matches
 * those strings exactly, so an unlisted string throws InferenceContractException. Record
 * conversions null-check their input, and on the SDK-to-library side they hand ExtensionData to
 * RejectUnmapped before building anything. Polymorphic types dispatch on runtime subtype, and
 * unrecognized variants go through the generic Unrecognized helpers.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>
/// Internal translation between the concrete inference library and the public SDK contract mirror.
/// </summary>
internal static partial class InferenceMirror
{
    /// <summary>
    /// Dispatches an SDK attachment by runtime type to the matching concrete ToLibrary overload. An
    /// SDK unrecognized attachment is rebuilt from its Type and Content through
    /// ToLibraryUnrecognized, along with the library type name. Any other subtype throws
    /// InferenceContractException naming that subtype, so a new attachment kind needs its own arm
    /// placed before the discard.
    /// </summary>
    internal static LlmMessageAttachment ToLibrary(Taldenix.Agent.Sdk.Inference.LlmMessageAttachment value) =>
        value switch
        {
            Taldenix.Agent.Sdk.Inference.LlmAttachment item => ToLibrary(item),
            Taldenix.Agent.Sdk.Inference.LlmFileReference item => ToLibrary(item),
            Taldenix.Agent.Sdk.Inference.LlmResourceAttachment item => ToLibrary(item),
            Taldenix.Agent.Sdk.Inference.LlmMessageAttachmentUnrecognized unrecognized => ToLibraryUnrecognized<LlmMessageAttachment>(unrecognized.Type, unrecognized.Content, nameof(LlmMessageAttachment)),
            _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmMessageAttachment), value.GetType().Name)
        };

    /// <summary>
    /// Maps each named library member to the SDK constant of the same name. A library value outside
    /// those members, such as a number cast to the enum, does not throw here. UnknownWire turns it
    /// into a wire string, which the SDK type's Parse then reads.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmModelAvailability ToSdk(LlmModelAvailability value) => value switch
    {
        LlmModelAvailability.Unknown => Taldenix.Agent.Sdk.Inference.LlmModelAvailability.Unknown,
        LlmModelAvailability.Available => Taldenix.Agent.Sdk.Inference.LlmModelAvailability.Available,
        LlmModelAvailability.Unavailable => Taldenix.Agent.Sdk.Inference.LlmModelAvailability.Unavailable,
        _ => Taldenix.Agent.Sdk.Inference.LlmModelAvailability.Parse(UnknownWire(value))
    };

    /// <summary>
    /// Compares the SDK wire string exactly and case-sensitively, so "available" maps to Available.
    /// "Available", or any string not listed, throws InferenceContractException carrying the
    /// offending string.
    /// </summary>
    internal static LlmModelAvailability ToLibrary(Taldenix.Agent.Sdk.Inference.LlmModelAvailability value) => value.Value switch
    {
        "unknown" => LlmModelAvailability.Unknown,
        "available" => LlmModelAvailability.Available,
        "unavailable" => LlmModelAvailability.Unavailable,
        _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmModelAvailability), value.Value)
    };

    /// <summary>
    /// Passes null straight through, and otherwise unwraps and delegates to the non-nullable
    /// mapping, so a present but unknown SDK value still throws; the other nullable overloads in
    /// this file follow the same pattern.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmModelAvailability? ToSdk(LlmModelAvailability? value) =>
        value is null ? null : ToSdk(value.Value);

    internal static LlmModelAvailability? ToLibrary(Taldenix.Agent.Sdk.Inference.LlmModelAvailability? value) =>
        value is null ? null : ToLibrary(value.Value);

    internal static Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement ToSdk(LlmOutputLimitEnforcement value) => value switch
    {
        LlmOutputLimitEnforcement.Unknown => Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement.Unknown,
        LlmOutputLimitEnforcement.Unsupported => Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement.Unsupported,
        LlmOutputLimitEnforcement.ProviderEnforced => Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement.ProviderEnforced,
        LlmOutputLimitEnforcement.EngineEnforced => Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement.EngineEnforced,
        _ => Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement.Parse(UnknownWire(value))
    };

    /// <summary>
    /// Wire strings are lowercase and hyphenated: "provider-enforced" becomes ProviderEnforced,
    /// while "ProviderEnforced" or "provider_enforced" fall to the throwing arm.
    /// </summary>
    internal static LlmOutputLimitEnforcement ToLibrary(Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement value) => value.Value switch
    {
        "unknown" => LlmOutputLimitEnforcement.Unknown,
        "unsupported" => LlmOutputLimitEnforcement.Unsupported,
        "provider-enforced" => LlmOutputLimitEnforcement.ProviderEnforced,
        "engine-enforced" => LlmOutputLimitEnforcement.EngineEnforced,
        _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmOutputLimitEnforcement), value.Value)
    };

    internal static Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement? ToSdk(LlmOutputLimitEnforcement? value) =>
        value is null ? null : ToSdk(value.Value);

    internal static LlmOutputLimitEnforcement? ToLibrary(Taldenix.Agent.Sdk.Inference.LlmOutputLimitEnforcement? value) =>
        value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Builds the SDK capabilities by converting each field through its own overload. Retentions
    /// goes through the Set helper, with the retention ToSdk overload applied to each element.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmPromptCacheCapabilities ToSdk(LlmPromptCacheCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmPromptCacheCapabilities
        {
            Automatic = ToSdk(value.Automatic),
            AcceptsHints = ToSdk(value.AcceptsHints),
            Retentions = Set(value.Retentions, ToSdk),
        };
    }

    internal static LlmPromptCacheCapabilities ToLibrary(Taldenix.Agent.Sdk.Inference.LlmPromptCacheCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Passes ExtensionData to RejectUnmapped together with the SDK type name, before any field
        // is converted, so that check runs ahead of the per-field wire-string checks.
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmPromptCacheCapabilities));
        return new LlmPromptCacheCapabilities
        {
            Automatic = ToLibrary(value.Automatic),
            AcceptsHints = ToLibrary(value.AcceptsHints),
            Retentions = Set(value.Retentions, ToLibrary),
        };
    }

    /// <summary>
    /// Only Default and Extended are named; any other library value goes through UnknownWire and
    /// Parse instead of throwing.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention ToSdk(LlmPromptCacheRetention value) => value switch
    {
        LlmPromptCacheRetention.Default => Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention.Default,
        LlmPromptCacheRetention.Extended => Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention.Extended,
        _ => Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention.Parse(UnknownWire(value))
    };

    internal static LlmPromptCacheRetention ToLibrary(Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention value) => value.Value switch
    {
        "default" => LlmPromptCacheRetention.Default,
        "extended" => LlmPromptCacheRetention.Extended,
        _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmPromptCacheRetention), value.Value)
    };

    internal static Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention? ToSdk(LlmPromptCacheRetention? value) =>
        value is null ? null : ToSdk(value.Value);

    internal static LlmPromptCacheRetention? ToLibrary(Taldenix.Agent.Sdk.Inference.LlmPromptCacheRetention? value) =>
        value is null ? null : ToLibrary(value.Value);

    internal static Taldenix.Agent.Sdk.Inference.LlmReasoningLevel ToSdk(LlmReasoningLevel value) => value switch
    {
        LlmReasoningLevel.None => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.None,
        LlmReasoningLevel.Minimal => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Minimal,
        LlmReasoningLevel.Low => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Low,
        LlmReasoningLevel.Medium => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Medium,
        LlmReasoningLevel.High => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.High,
        LlmReasoningLevel.ExtraHigh => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.ExtraHigh,
        LlmReasoningLevel.Maximum => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Maximum,
        _ => Taldenix.Agent.Sdk.Inference.LlmReasoningLevel.Parse(UnknownWire(value))
    };

    /// <summary>
    /// Seven levels map one to one. The only hyphenated string is "extra-high", so "extrahigh" or
    /// "extra_high" throws InferenceContractException.
    /// </summary>
    internal static LlmReasoningLevel ToLibrary(Taldenix.Agent.Sdk.Inference.LlmReasoningLevel value) => value.Value switch
    {
        "none" => LlmReasoningLevel.None,
        "minimal" => LlmReasoningLevel.Minimal,
        "low" => LlmReasoningLevel.Low,
        "medium" => LlmReasoningLevel.Medium,
        "high" => LlmReasoningLevel.High,
        "extra-high" => LlmReasoningLevel.ExtraHigh,
        "maximum" => LlmReasoningLevel.Maximum,
        _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmReasoningLevel), value.Value)
    };

    internal static Taldenix.Agent.Sdk.Inference.LlmReasoningLevel? ToSdk(LlmReasoningLevel? value) =>
        value is null ? null : ToSdk(value.Value);

    internal static LlmReasoningLevel? ToLibrary(Taldenix.Agent.Sdk.Inference.LlmReasoningLevel? value) =>
        value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Copies the MCP server fields across positionally; only Authorization has its own conversion.
    /// It is converted only when present, so a null stays null instead of being passed to the
    /// authorization overload. AllowedTools and Headers are handed to the constructor without
    /// conversion.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmRemoteMcpTool ToSdk(LlmRemoteMcpTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmRemoteMcpTool(
            value.ServerUrl,
            value.ServerLabel,
            value.ServerDescription,
            value.AllowedTools,
            value.Authorization is null ? null : ToSdk(value.Authorization),
            value.Headers,
            value.DeferLoading);
    }

    internal static LlmRemoteMcpTool ToLibrary(Taldenix.Agent.Sdk.Inference.LlmRemoteMcpTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmRemoteMcpTool));
        // Arguments are positional, so their order must match the library constructor's
        // parameters; two neighbouring parameters of the same type could be swapped without a
        // compile error.
        return new LlmRemoteMcpTool(
            value.ServerUrl,
            value.ServerLabel,
            value.ServerDescription,
            value.AllowedTools,
            value.Authorization is null ? null : ToLibrary(value.Authorization),
            value.Headers,
            value.DeferLoading);
    }

    /// <summary>
    /// Only the Resource is carried over, converted through its own overload.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmResourceAttachment ToSdk(LlmResourceAttachment value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmResourceAttachment(ToSdk(value.Resource));
    }

    internal static LlmResourceAttachment ToLibrary(Taldenix.Agent.Sdk.Inference.LlmResourceAttachment value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmResourceAttachment));
        return new LlmResourceAttachment(ToLibrary(value.Resource));
    }

    /// <summary>
    /// Copies Id, Commands, TimeoutMs and MaxOutputLength positionally, with no conversion or range
    /// check in this method.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmShellCall ToSdk(LlmShellCall value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellCall(value.Id, value.Commands, value.TimeoutMs, value.MaxOutputLength);
    }

    internal static LlmShellCall ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellCall value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellCall));
        return new LlmShellCall(value.Id, value.Commands, value.TimeoutMs, value.MaxOutputLength);
    }

    /// <summary>
    /// Converts every entry of Output through List with the command-result overload and keeps
    /// ToolCallId as it is; each entry's outcome is then dispatched by subtype.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmShellCallResult ToSdk(LlmShellCallResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellCallResult(value.ToolCallId, List(value.Output, ToSdk));
    }

    internal static LlmShellCallResult ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellCallResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellCallResult));
        // Each output entry goes through the command-result ToLibrary, and from there through the
        // outcome overloads. Extension data on nested results and outcomes is therefore passed to
        // RejectUnmapped as the list is built, not only the outer object's.
        return new LlmShellCallResult(value.ToolCallId, List(value.Output, ToLibrary));
    }

    internal static Taldenix.Agent.Sdk.Inference.LlmShellCommandResult ToSdk(LlmShellCommandResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Stdout and Stderr pass through unchanged. Outcome goes through the polymorphic overload,
        // which picks the exited, timed-out or unrecognized form.
        return new Taldenix.Agent.Sdk.Inference.LlmShellCommandResult(value.Stdout, value.Stderr, ToSdk(value.Outcome));
    }

    internal static LlmShellCommandResult ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellCommandResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellCommandResult));
        return new LlmShellCommandResult(value.Stdout, value.Stderr, ToLibrary(value.Outcome));
    }

    internal static Taldenix.Agent.Sdk.Inference.LlmShellExitedOutcome ToSdk(LlmShellExitedOutcome value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellExitedOutcome(value.ExitCode);
    }

    internal static LlmShellExitedOutcome ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellExitedOutcome value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellExitedOutcome));
        return new LlmShellExitedOutcome(value.ExitCode);
    }

    /// <summary>
    /// Dispatches on the library outcome's runtime type. A subtype other than exited or timed out
    /// goes to ToSdkUnrecognized, typed as LlmShellOutcomeUnrecognized, instead of reaching a throw
    /// in this switch.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmShellOutcome ToSdk(LlmShellOutcome value) =>
        value switch
        {
            LlmShellExitedOutcome item => ToSdk(item),
            LlmShellTimedOutOutcome item => ToSdk(item),
            _ => ToSdkUnrecognized<Taldenix.Agent.Sdk.Inference.LlmShellOutcomeUnrecognized>(value)
        };

    /// <summary>
    /// This direction is stricter. An SDK unrecognized outcome is rebuilt from its Type and
    /// Content, but any other unlisted SDK subtype throws InferenceContractException with that
    /// subtype's name.
    /// </summary>
    internal static LlmShellOutcome ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellOutcome value) =>
        value switch
        {
            Taldenix.Agent.Sdk.Inference.LlmShellExitedOutcome item => ToLibrary(item),
            Taldenix.Agent.Sdk.Inference.LlmShellTimedOutOutcome item => ToLibrary(item),
            Taldenix.Agent.Sdk.Inference.LlmShellOutcomeUnrecognized unrecognized => ToLibraryUnrecognized<LlmShellOutcome>(unrecognized.Type, unrecognized.Content, nameof(LlmShellOutcome)),
            _ => throw new Taldenix.Agent.Sdk.Inference.InferenceContractException(nameof(LlmShellOutcome), value.GetType().Name)
        };

    internal static Taldenix.Agent.Sdk.Inference.LlmShellSkill ToSdk(LlmShellSkill value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellSkill(value.Name, value.Description, value.Path);
    }

    internal static LlmShellSkill ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellSkill value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellSkill));
        return new LlmShellSkill(value.Name, value.Description, value.Path);
    }

    /// <summary>
    /// Timed-out outcomes carry no data, so the result is a new empty instance; the null check
    /// still applies to the argument.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmShellTimedOutOutcome ToSdk(LlmShellTimedOutOutcome value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellTimedOutOutcome();
    }

    internal static LlmShellTimedOutOutcome ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellTimedOutOutcome value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // With no fields to copy, this call is the only part of the input that is inspected apart
        // from the null check.
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellTimedOutOutcome));
        return new LlmShellTimedOutOutcome();
    }

    /// <summary>
    /// Converts the skill list one element at a time through List and the skill overload. Each
    /// skill keeps its Name, Description and Path unchanged.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmShellTool ToSdk(LlmShellTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmShellTool(List(value.Skills, ToSdk));
    }

    internal static LlmShellTool ToLibrary(Taldenix.Agent.Sdk.Inference.LlmShellTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmShellTool));
        return new LlmShellTool(List(value.Skills, ToLibrary));
    }

    /// <summary>
    /// Assigns the handle filters, the date bounds and the two understanding flags by property
    /// initializer, without conversion or checks in this method.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmSocialSearchTool ToSdk(LlmSocialSearchTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmSocialSearchTool
        {
            AllowedHandles = value.AllowedHandles,
            ExcludedHandles = value.ExcludedHandles,
            FromDate = value.FromDate,
            ToDate = value.ToDate,
            IncludeImageUnderstanding = value.IncludeImageUnderstanding,
            IncludeVideoUnderstanding = value.IncludeVideoUnderstanding,
        };
    }

    internal static LlmSocialSearchTool ToLibrary(Taldenix.Agent.Sdk.Inference.LlmSocialSearchTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // After the extension-data check, the initializer mirrors the ToSdk version field for
        // field, so a property added to one direction must also be added to the other.
        RejectUnmapped(value.ExtensionData, nameof(Taldenix.Agent.Sdk.Inference.LlmSocialSearchTool));
        return new LlmSocialSearchTool
        {
            AllowedHandles = value.AllowedHandles,
            ExcludedHandles = value.ExcludedHandles,
            FromDate = value.FromDate,
            ToDate = value.ToDate,
            IncludeImageUnderstanding = value.IncludeImageUnderstanding,
            IncludeVideoUnderstanding = value.IncludeVideoUnderstanding,
        };
    }

    /// <summary>
    /// Passes Id, Name and ArgumentsJson positionally; ArgumentsJson is not parsed or checked here.
    /// </summary>
    internal static Taldenix.Agent.Sdk.Inference.LlmToolCall ToSdk(LlmToolCall value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Taldenix.Agent.Sdk.Inference.LlmToolCall(value.Id, value.Name, value.ArgumentsJson);
    }
}
