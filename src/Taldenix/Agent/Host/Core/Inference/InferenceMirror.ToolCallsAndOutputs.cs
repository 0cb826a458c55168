/*
 * Converts tool-calling and usage models between the library LLM types and the SDK Inference
 * types, mostly as ToSdk/ToLibrary pairs. Composite types delegate to the overloads for their
 * members. For example, an LlmToolResult passes through the LlmToolOutput overload, then each
 * part's runtime-type dispatcher, then the concrete part mapper. Each ToLibrary overload on an SDK
 * object passes its ExtensionData to RejectUnmapped before copying; ToSdk overloads carry no such
 * step. Choice modes are where the directions differ in strictness: unknown library values are
 * parsed, while unknown SDK strings throw.
 */
using TaldenixLib = Taldenix.Inference.Common;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    internal static TaldenixLib.LLM.LlmToolCall ToLibrary(Sdk.Inference.LlmToolCall value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolCall));
        // Id, Name and ArgumentsJson are assigned as they are; the arguments stay a JSON string
        // and are not parsed or checked here.
        return new TaldenixLib.LLM.LlmToolCall(value.Id, value.Name, value.ArgumentsJson);
    }

    internal static Sdk.Inference.LlmToolCapabilities ToSdk(TaldenixLib.LLM.LlmToolCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.LlmToolCapabilities
        {
            ChoiceModes = Set(value.ChoiceModes, ToSdk),
            SupportsParallelCalls = ToSdk(value.SupportsParallelCalls),
            SupportsParallelCallControl = ToSdk(value.SupportsParallelCallControl),
            SupportsArgumentStreaming = ToSdk(value.SupportsArgumentStreaming),
        };
    }

    internal static TaldenixLib.LLM.LlmToolCapabilities ToLibrary(Sdk.Inference.LlmToolCapabilities value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolCapabilities));
        return new TaldenixLib.LLM.LlmToolCapabilities
        {
            ChoiceModes = Set(value.ChoiceModes, ToLibrary),
            SupportsParallelCalls = ToLibrary(value.SupportsParallelCalls),
            SupportsParallelCallControl = ToLibrary(value.SupportsParallelCallControl),
            SupportsArgumentStreaming = ToLibrary(value.SupportsArgumentStreaming),
        };
    }

    internal static Sdk.Inference.LlmToolChoice ToSdk(TaldenixLib.LLM.LlmToolChoice value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.LlmToolChoice
        {
            Mode = ToSdk(value.Mode),
            Name = value.Name,
        };
    }

    internal static TaldenixLib.LLM.LlmToolChoice ToLibrary(Sdk.Inference.LlmToolChoice value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolChoice));
        return new TaldenixLib.LLM.LlmToolChoice
        {
            Mode = ToLibrary(value.Mode),
            Name = value.Name,
        };
    }

    internal static Sdk.Inference.LlmToolChoiceMode ToSdk(TaldenixLib.LLM.LlmToolChoiceMode value)
    {
        // The four named members map one to one. Any other enum value, such as one cast from an
        // unlisted integer, is turned into a wire string by UnknownWire and handed to Parse, so
        // its outcome rests on those two helpers.
        return value switch
        {
            TaldenixLib.LLM.LlmToolChoiceMode.Auto => Sdk.Inference.LlmToolChoiceMode.Auto,
            TaldenixLib.LLM.LlmToolChoiceMode.None => Sdk.Inference.LlmToolChoiceMode.None,
            TaldenixLib.LLM.LlmToolChoiceMode.Required => Sdk.Inference.LlmToolChoiceMode.Required,
            TaldenixLib.LLM.LlmToolChoiceMode.Specific => Sdk.Inference.LlmToolChoiceMode.Specific,
            _ => Sdk.Inference.LlmToolChoiceMode.Parse(UnknownWire(value)),
        };
    }

    internal static TaldenixLib.LLM.LlmToolChoiceMode ToLibrary(Sdk.Inference.LlmToolChoiceMode value)
    {
        // C# string switches match ordinally and case-sensitively on the raw wire value: "auto"
        // maps to Auto, but "Auto" or " auto" falls to the last arm and throws
        // InferenceContractException carrying that exact string.
        return value.Value switch
        {
            "auto" => TaldenixLib.LLM.LlmToolChoiceMode.Auto,
            "none" => TaldenixLib.LLM.LlmToolChoiceMode.None,
            "required" => TaldenixLib.LLM.LlmToolChoiceMode.Required,
            "specific" => TaldenixLib.LLM.LlmToolChoiceMode.Specific,
            _ => throw new Sdk.Inference.InferenceContractException(nameof(Sdk.Inference.LlmToolChoiceMode), value.Value),
        };
    }

    internal static Sdk.Inference.LlmToolChoiceMode? ToSdk(TaldenixLib.LLM.LlmToolChoiceMode? value)
    {
        // Null stays null; any other value is unwrapped and goes through the non-nullable
        // overload, so unknown values still reach Parse.
        return value is null ? null : ToSdk(value.Value);
    }

    internal static TaldenixLib.LLM.LlmToolChoiceMode? ToLibrary(Sdk.Inference.LlmToolChoiceMode? value)
    {
        // Null stays null, while a non-null unknown string still throws through the non-nullable
        // overload.
        return value is null ? null : ToLibrary(value.Value);
    }

    internal static Sdk.Inference.LlmToolDefinition ToSdk(TaldenixLib.LLM.LlmToolDefinition value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Name, Description and InputSchema are assigned directly in both directions, with no
        // conversion or validation of the schema.
        return new Sdk.Inference.LlmToolDefinition
        {
            Name = value.Name,
            Description = value.Description,
            InputSchema = value.InputSchema,
        };
    }

    internal static TaldenixLib.LLM.LlmToolDefinition ToLibrary(Sdk.Inference.LlmToolDefinition value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolDefinition));
        return new TaldenixLib.LLM.LlmToolDefinition
        {
            Name = value.Name,
            Description = value.Description,
            InputSchema = value.InputSchema,
        };
    }

    internal static Sdk.Inference.LlmToolOutput ToSdk(TaldenixLib.LLM.LlmToolOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.LlmToolOutput
        {
            Parts = List(value.Parts, ToSdk),
            StructuredContent = value.StructuredContent,
            IsError = value.IsError,
        };
    }

    internal static TaldenixLib.LLM.LlmToolOutput ToLibrary(Sdk.Inference.LlmToolOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolOutput));
        return new TaldenixLib.LLM.LlmToolOutput
        {
            Parts = List(value.Parts, ToLibrary),
            StructuredContent = value.StructuredContent,
            IsError = value.IsError,
        };
    }

    internal static Sdk.Inference.LlmToolOutputBinary ToSdk(TaldenixLib.LLM.LlmToolOutputBinary value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Kind needs its own overload because the two sides use different kind types; the media
        // type, data and file name are positional and keep this order.
        return new Sdk.Inference.LlmToolOutputBinary(
            ToSdk(value.Kind),
            value.MediaType,
            value.Data,
            value.FileName);
    }

    internal static TaldenixLib.LLM.LlmToolOutputBinary ToLibrary(Sdk.Inference.LlmToolOutputBinary value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolOutputBinary));
        return new TaldenixLib.LLM.LlmToolOutputBinary(
            ToLibrary(value.Kind),
            value.MediaType,
            value.Data,
            value.FileName);
    }

    internal static Sdk.Inference.LlmToolOutputPart ToSdk(TaldenixLib.LLM.LlmToolOutputPart value)
    {
        // For example, a library LlmToolOutputText goes to the text overload and comes back as an
        // SDK text part. A library subtype outside the four named ones becomes an
        // LlmToolOutputUnrecognized through ToSdkUnrecognized.
        return value switch
        {
            TaldenixLib.LLM.LlmToolOutputBinary binary => ToSdk(binary),
            TaldenixLib.LLM.LlmToolOutputResource resource => ToSdk(resource),
            TaldenixLib.LLM.LlmToolOutputSessionResource session => ToSdk(session),
            TaldenixLib.LLM.LlmToolOutputText text => ToSdk(text),
            _ => ToSdkUnrecognized<Sdk.Inference.LlmToolOutputUnrecognized>(value)
        };
    }

    internal static TaldenixLib.LLM.LlmToolOutputPart ToLibrary(Sdk.Inference.LlmToolOutputPart value)
    {
        // The four named SDK parts map to their library types. The unrecognized wrapper hands Type
        // and Content to ToLibraryUnrecognized. Any other SDK subtype throws
        // InferenceContractException with its runtime class name.
        return value switch
        {
            Sdk.Inference.LlmToolOutputBinary binary => ToLibrary(binary),
            Sdk.Inference.LlmToolOutputResource resource => ToLibrary(resource),
            Sdk.Inference.LlmToolOutputSessionResource session => ToLibrary(session),
            Sdk.Inference.LlmToolOutputText text => ToLibrary(text),
            Sdk.Inference.LlmToolOutputUnrecognized unrecognized => ToLibraryUnrecognized<TaldenixLib.LLM.LlmToolOutputPart>(unrecognized.Type, unrecognized.Content, nameof(Sdk.Inference.LlmToolOutputPart)),
            _ => throw new Sdk.Inference.InferenceContractException(nameof(Sdk.Inference.LlmToolOutputPart), value.GetType().Name)
        };
    }

    internal static Sdk.Inference.LlmToolOutputResource ToSdk(TaldenixLib.LLM.LlmToolOutputResource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Uri is the only constructor argument; Name, MediaType, Text and Data are optional
        // initializers assigned as they are, nulls included.
        return new Sdk.Inference.LlmToolOutputResource(value.Uri)
        {
            Name = value.Name,
            MediaType = value.MediaType,
            Text = value.Text,
            Data = value.Data,
        };
    }

    internal static TaldenixLib.LLM.LlmToolOutputResource ToLibrary(Sdk.Inference.LlmToolOutputResource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolOutputResource));
        return new TaldenixLib.LLM.LlmToolOutputResource(value.Uri)
        {
            Name = value.Name,
            MediaType = value.MediaType,
            Text = value.Text,
            Data = value.Data,
        };
    }

    internal static Sdk.Inference.LlmToolOutputSessionResource ToSdk(TaldenixLib.LLM.LlmToolOutputSessionResource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Resource is converted by its own overload rather than assigned, so a null Resource fails
        // with ArgumentNullException inside that call.
        return new Sdk.Inference.LlmToolOutputSessionResource(ToSdk(value.Resource));
    }

    internal static TaldenixLib.LLM.LlmToolOutputSessionResource ToLibrary(Sdk.Inference.LlmToolOutputSessionResource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolOutputSessionResource));
        return new TaldenixLib.LLM.LlmToolOutputSessionResource(ToLibrary(value.Resource));
    }

    internal static Sdk.Inference.LlmToolOutputText ToSdk(TaldenixLib.LLM.LlmToolOutputText value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.LlmToolOutputText(value.Text);
    }

    internal static TaldenixLib.LLM.LlmToolOutputText ToLibrary(Sdk.Inference.LlmToolOutputText value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolOutputText));
        return new TaldenixLib.LLM.LlmToolOutputText(value.Text);
    }

    internal static Sdk.Inference.LlmToolResult ToSdk(TaldenixLib.LLM.LlmToolResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // ToolCallId is copied unchanged, while Output runs the whole output chain; a null Output
        // fails with ArgumentNullException in the output overload.
        return new Sdk.Inference.LlmToolResult(value.ToolCallId, ToSdk(value.Output));
    }

    internal static TaldenixLib.LLM.LlmToolResult ToLibrary(Sdk.Inference.LlmToolResult value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmToolResult));
        return new TaldenixLib.LLM.LlmToolResult(value.ToolCallId, ToLibrary(value.Output));
    }

    internal static Sdk.Inference.LlmUsage ToSdk(TaldenixLib.LLM.LlmUsage value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The three token totals are passed positionally and not recomputed. For example, input
        // 100, output 20 and total 150 stay 150; the total is not forced to 120.
        return new Sdk.Inference.LlmUsage(value.InputTokens, value.OutputTokens, value.TotalTokens)
        {
            CachedInputTokens = value.CachedInputTokens,
            CacheWriteInputTokens = value.CacheWriteInputTokens,
            ReasoningOutputTokens = value.ReasoningOutputTokens,
            ProviderReportedCostUsd = value.ProviderReportedCostUsd,
            HostedToolCalls = value.HostedToolCalls is null ? null : MapEntries(
                value.HostedToolCalls,
                ToSdk,
                static count => count),
            HostedToolCallCount = value.HostedToolCallCount,
            HostedSourcesUsed = value.HostedSourcesUsed,
        };
    }

    internal static TaldenixLib.LLM.LlmUsage ToLibrary(Sdk.Inference.LlmUsage value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmUsage));
        // This mirrors ToSdk field for field, with the same null guard on HostedToolCalls and
        // counts passed through unchanged.
        return new TaldenixLib.LLM.LlmUsage(value.InputTokens, value.OutputTokens, value.TotalTokens)
        {
            CachedInputTokens = value.CachedInputTokens,
            CacheWriteInputTokens = value.CacheWriteInputTokens,
            ReasoningOutputTokens = value.ReasoningOutputTokens,
            ProviderReportedCostUsd = value.ProviderReportedCostUsd,
            HostedToolCalls = value.HostedToolCalls is null ? null : MapEntries(
                value.HostedToolCalls,
                ToLibrary,
                static count => count),
            HostedToolCallCount = value.HostedToolCallCount,
            HostedSourcesUsed = value.HostedSourcesUsed,
        };
    }

    internal static Sdk.Inference.LlmWebSearchLocation ToSdk(TaldenixLib.LLM.LlmWebSearchLocation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The arguments are positional, so their order must follow the constructor's parameters;
        // same-typed arguments in the wrong order would still compile.
        return new Sdk.Inference.LlmWebSearchLocation(value.Country, value.City, value.Region, value.Timezone);
    }

    internal static TaldenixLib.LLM.LlmWebSearchLocation ToLibrary(Sdk.Inference.LlmWebSearchLocation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmWebSearchLocation));
        return new TaldenixLib.LLM.LlmWebSearchLocation(value.Country, value.City, value.Region, value.Timezone);
    }

    internal static Sdk.Inference.LlmWebSearchTool ToSdk(TaldenixLib.LLM.LlmWebSearchTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The domain lists and the two image flags go straight to the constructor without
        // conversion.
        return new Sdk.Inference.LlmWebSearchTool(
            value.AllowedDomains,
            value.ExcludedDomains,
            value.IncludeImageUnderstanding,
            value.IncludeImageSearch)
        {
            Location = value.Location is null ? null : ToSdk(value.Location),
        };
    }

    internal static TaldenixLib.LLM.LlmWebSearchTool ToLibrary(Sdk.Inference.LlmWebSearchTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.LlmWebSearchTool));
        return new TaldenixLib.LLM.LlmWebSearchTool(
            value.AllowedDomains,
            value.ExcludedDomains,
            value.IncludeImageUnderstanding,
            value.IncludeImageSearch)
        {
            Location = value.Location is null ? null : ToLibrary(value.Location),
        };
    }
}
