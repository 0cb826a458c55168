/*
 * Converts hosted-tool definitions, tool kinds, image-generation actions, hosted-tool outputs and
 * message attachments between the SDK mirror types and the library types. Polymorphic base types
 * are switched on their runtime type and handed to per-type overloads, which rebuild each object
 * field by field and convert nested lists item by item. Every SDK-to-library overload with an
 * ExtensionData property passes it to RejectUnmapped, together with the type name, before building
 * the library object. Enum-like values map known members directly; library values with no known
 * SDK member go through UnknownWire and Parse, while unknown SDK strings throw
 * InferenceContractException.
 */
using System.Diagnostics.CodeAnalysis;
using Taldenix.Agent.Sdk.Inference;
using LibAttachment = Taldenix.Inference.Common.LLM.LlmAttachment;
using LibCodeExecutionTool = Taldenix.Inference.Common.LLM.LlmCodeExecutionTool;
using LibDocumentSearchTool = Taldenix.Inference.Common.LLM.LlmDocumentSearchTool;
using LibFileReference = Taldenix.Inference.Common.LLM.LlmFileReference;
using LibHostedCodeOutput = Taldenix.Inference.Common.LLM.LlmHostedCodeOutput;
using LibHostedDocumentSearchOutput = Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput;
using LibHostedImageOutput = Taldenix.Inference.Common.LLM.LlmHostedImageOutput;
using LibHostedMcpOutput = Taldenix.Inference.Common.LLM.LlmHostedMcpOutput;
using LibHostedSearchOutput = Taldenix.Inference.Common.LLM.LlmHostedSearchOutput;
using LibHostedSearchSource = Taldenix.Inference.Common.LLM.LlmHostedSearchSource;
using LibHostedTool = Taldenix.Inference.Common.LLM.LlmHostedTool;
using LibHostedToolKind = Taldenix.Inference.Common.LLM.LlmHostedToolKind;
using LibHostedToolOutput = Taldenix.Inference.Common.LLM.LlmHostedToolOutput;
using LibImageAction = Taldenix.Inference.Common.LLM.LlmImageGenerationAction;
using LibImageGenerationTool = Taldenix.Inference.Common.LLM.LlmImageGenerationTool;
using LibMessageAttachment = Taldenix.Inference.Common.LLM.LlmMessageAttachment;
using LibRemoteMcpTool = Taldenix.Inference.Common.LLM.LlmRemoteMcpTool;
using LibResourceAttachment = Taldenix.Inference.Common.LLM.LlmResourceAttachment;
using LibSocialSearchTool = Taldenix.Inference.Common.LLM.LlmSocialSearchTool;
using LibWebSearchTool = Taldenix.Inference.Common.LLM.LlmWebSearchTool;
using SdkCodeExecutionTool = Taldenix.Agent.Sdk.Inference.LlmCodeExecutionTool;
using SdkDocumentSearchTool = Taldenix.Agent.Sdk.Inference.LlmDocumentSearchTool;
using SdkHostedCodeOutput = Taldenix.Agent.Sdk.Inference.LlmHostedCodeOutput;
using SdkHostedDocumentSearchOutput = Taldenix.Agent.Sdk.Inference.LlmHostedDocumentSearchOutput;
using SdkHostedImageOutput = Taldenix.Agent.Sdk.Inference.LlmHostedImageOutput;
using SdkHostedMcpOutput = Taldenix.Agent.Sdk.Inference.LlmHostedMcpOutput;
using SdkHostedSearchOutput = Taldenix.Agent.Sdk.Inference.LlmHostedSearchOutput;
using SdkHostedSearchSource = Taldenix.Agent.Sdk.Inference.LlmHostedSearchSource;
using SdkHostedTool = Taldenix.Agent.Sdk.Inference.LlmHostedTool;
using SdkHostedToolKind = Taldenix.Agent.Sdk.Inference.LlmHostedToolKind;
using SdkHostedToolOutput = Taldenix.Agent.Sdk.Inference.LlmHostedToolOutput;
using SdkHostedToolOutputUnrecognized = Taldenix.Agent.Sdk.Inference.LlmHostedToolOutputUnrecognized;
using SdkHostedToolUnrecognized = Taldenix.Agent.Sdk.Inference.LlmHostedToolUnrecognized;
using SdkImageAction = Taldenix.Agent.Sdk.Inference.LlmImageGenerationAction;
using SdkImageGenerationTool = Taldenix.Agent.Sdk.Inference.LlmImageGenerationTool;
using SdkMessageAttachment = Taldenix.Agent.Sdk.Inference.LlmMessageAttachment;
using SdkMessageAttachmentUnrecognized = Taldenix.Agent.Sdk.Inference.LlmMessageAttachmentUnrecognized;
using SdkRemoteMcpTool = Taldenix.Agent.Sdk.Inference.LlmRemoteMcpTool;
using SdkSocialSearchTool = Taldenix.Agent.Sdk.Inference.LlmSocialSearchTool;
using SdkWebSearchTool = Taldenix.Agent.Sdk.Inference.LlmWebSearchTool;

namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>
/// Translates between the SDK's inference mirror types and the canonical
/// <c>Taldenix.Inference.Common</c> types.
/// </summary>
internal static partial class InferenceMirror
{
    internal static LibHostedDocumentSearchOutput ToLibrary(SdkHostedDocumentSearchOutput value)
    {
        // A null argument throws ArgumentNullException here, before its extension data or lists
        // are read.
        ArgumentNullException.ThrowIfNull(value);
        // The extension-data check runs on the outer object before any nested item is converted.
        // nameof yields only the simple name, so the string is the same whether the SDK or library
        // type is meant.
        RejectUnmapped(value.ExtensionData, nameof(LlmHostedDocumentSearchOutput));
        // A null Results or Resources list stays null rather than becoming an empty list.
        // Otherwise each item goes through its own ToLibrary overload, which performs that item's
        // own checks.
        return new LibHostedDocumentSearchOutput(value.Results is null ? null : List(value.Results, item => ToLibrary(item))) { Resources = value.Resources is null ? null : List(value.Resources, item => ToLibrary(item)) };
    }
    /// <summary>
    /// The library-to-SDK direction has no ExtensionData check. Data and MediaType are passed on
    /// unchanged, and only Resources is converted item by item.
    /// </summary>
    internal static SdkHostedImageOutput ToSdk(LibHostedImageOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkHostedImageOutput(value.Data, value.MediaType) { Resources = value.Resources is null ? null : List(value.Resources, item => ToSdk(item)) };
    }

    /// <summary>
    /// This mirrors the SDK conversion above, but it first hands the SDK object's extension data to
    /// RejectUnmapped.
    /// </summary>
    internal static LibHostedImageOutput ToLibrary(SdkHostedImageOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmHostedImageOutput));
        return new LibHostedImageOutput(value.Data, value.MediaType) { Resources = value.Resources is null ? null : List(value.Resources, item => ToLibrary(item)) };
    }

    /// <summary>
    /// Arguments, Output and Error are copied across as they are, with no per-field conversion.
    /// Only Resources needs item-wise mapping.
    /// </summary>
    internal static SdkHostedMcpOutput ToSdk(LibHostedMcpOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkHostedMcpOutput(value.Arguments, value.Output, value.Error) { Resources = value.Resources is null ? null : List(value.Resources, item => ToSdk(item)) };
    }

    /// <summary>
    /// The MCP output's extension data is checked first. Its Arguments, Output and Error are then
    /// passed on unchanged, as in the ToSdk overload.
    /// </summary>
    internal static LibHostedMcpOutput ToLibrary(SdkHostedMcpOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmHostedMcpOutput));
        return new LibHostedMcpOutput(value.Arguments, value.Output, value.Error) { Resources = value.Resources is null ? null : List(value.Resources, item => ToLibrary(item)) };
    }

    /// <summary>
    /// Both Sources and Resources are optional lists; each is converted only when present. Sources
    /// use the search-source overload below.
    /// </summary>
    internal static SdkHostedSearchOutput ToSdk(LibHostedSearchOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkHostedSearchOutput(value.Sources is null ? null : List(value.Sources, item => ToSdk(item))) { Resources = value.Resources is null ? null : List(value.Resources, item => ToSdk(item)) };
    }

    /// <summary>
    /// Reverse of the overload above. The outer extension data is checked first; each source's own
    /// data is then checked inside the per-source ToLibrary call.
    /// </summary>
    internal static LibHostedSearchOutput ToLibrary(SdkHostedSearchOutput value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmHostedSearchOutput));
        return new LibHostedSearchOutput(value.Sources is null ? null : List(value.Sources, item => ToLibrary(item))) { Resources = value.Resources is null ? null : List(value.Resources, item => ToLibrary(item)) };
    }

    /// <summary>
    /// Only Url and Title are carried over; a search source has no Resources list.
    /// </summary>
    internal static SdkHostedSearchSource ToSdk(LibHostedSearchSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkHostedSearchSource(value.Url, value.Title);
    }

    /// <summary>
    /// Each search source is checked on its own, so a source with extra data fails even when its
    /// parent output has none.
    /// </summary>
    internal static LibHostedSearchSource ToLibrary(SdkHostedSearchSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmHostedSearchSource));
        return new LibHostedSearchSource(value.Url, value.Title);
    }

    /// <summary>
    /// The first matching type pattern wins. Any library tool type not listed, including one the
    /// host has no mapping for, is wrapped by ToSdkUnrecognized as SdkHostedToolUnrecognized.
    /// </summary>
    internal static SdkHostedTool ToSdk(LibHostedTool value)
    {
        return value switch
        {
            LibCodeExecutionTool source => ToSdk(source),
            LibDocumentSearchTool source => ToSdk(source),
            LibImageGenerationTool source => ToSdk(source),
            LibRemoteMcpTool source => ToSdk(source),
            LibSocialSearchTool source => ToSdk(source),
            LibWebSearchTool source => ToSdk(source),
            _ => ToSdkUnrecognized<SdkHostedToolUnrecognized>(value)
        };
    }

    /// <summary>
    /// A SdkHostedToolUnrecognized is rebuilt from its Type and Content strings through
    /// ToLibraryUnrecognized. Any other SDK subclass not listed throws InferenceContractException
    /// carrying its runtime type name.
    /// </summary>
    internal static LibHostedTool ToLibrary(SdkHostedTool value)
    {
        return value switch
        {
            SdkCodeExecutionTool source => ToLibrary(source),
            SdkDocumentSearchTool source => ToLibrary(source),
            SdkImageGenerationTool source => ToLibrary(source),
            SdkRemoteMcpTool source => ToLibrary(source),
            SdkSocialSearchTool source => ToLibrary(source),
            SdkWebSearchTool source => ToLibrary(source),
            SdkHostedToolUnrecognized source => ToLibraryUnrecognized<LibHostedTool>(source.Type, source.Content, nameof(LlmHostedTool)),
            _ => throw new InferenceContractException(nameof(LlmHostedTool), value.GetType().Name)
        };
    }

    /// <summary>
    /// The eight named members map one to one. Any other library value, such as a cast integer, is
    /// turned into a wire string by UnknownWire and then parsed into an SDK kind.
    /// </summary>
    internal static SdkHostedToolKind ToSdk(LibHostedToolKind value)
    {
        return value switch
        {
            LibHostedToolKind.WebSearch => SdkHostedToolKind.WebSearch,
            LibHostedToolKind.SocialSearch => SdkHostedToolKind.SocialSearch,
            LibHostedToolKind.CodeExecution => SdkHostedToolKind.CodeExecution,
            LibHostedToolKind.ImageGeneration => SdkHostedToolKind.ImageGeneration,
            LibHostedToolKind.DocumentSearch => SdkHostedToolKind.DocumentSearch,
            LibHostedToolKind.RemoteMcp => SdkHostedToolKind.RemoteMcp,
            LibHostedToolKind.ImageUnderstanding => SdkHostedToolKind.ImageUnderstanding,
            LibHostedToolKind.VideoUnderstanding => SdkHostedToolKind.VideoUnderstanding,
            _ => SdkHostedToolKind.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// The match is on the SDK kind's wire string, for example "remote-mcp" gives RemoteMcp. C#
    /// string switches are ordinal and case-sensitive, so "Remote-MCP" or any unlisted string
    /// throws InferenceContractException.
    /// </summary>
    internal static LibHostedToolKind ToLibrary(SdkHostedToolKind value)
    {
        return value.Value switch
        {
            "web-search" => LibHostedToolKind.WebSearch,
            "social-search" => LibHostedToolKind.SocialSearch,
            "code-execution" => LibHostedToolKind.CodeExecution,
            "image-generation" => LibHostedToolKind.ImageGeneration,
            "document-search" => LibHostedToolKind.DocumentSearch,
            "remote-mcp" => LibHostedToolKind.RemoteMcp,
            "image-understanding" => LibHostedToolKind.ImageUnderstanding,
            "video-understanding" => LibHostedToolKind.VideoUnderstanding,
            _ => throw new InferenceContractException(nameof(LlmHostedToolKind), value.Value)
        };
    }

    /// <summary>
    /// Null stays null; otherwise the non-nullable overload above is used. The same applies to the
    /// nullable overload on the next line.
    /// </summary>
    internal static SdkHostedToolKind? ToSdk(LibHostedToolKind? value) => value is null ? null : ToSdk(value.Value);

    internal static LibHostedToolKind? ToLibrary(SdkHostedToolKind? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Same dispatch pattern as the tool switch above: five known output types, and anything else
    /// becomes SdkHostedToolOutputUnrecognized.
    /// </summary>
    internal static SdkHostedToolOutput ToSdk(LibHostedToolOutput value)
    {
        return value switch
        {
            LibHostedCodeOutput source => ToSdk(source),
            LibHostedDocumentSearchOutput source => ToSdk(source),
            LibHostedImageOutput source => ToSdk(source),
            LibHostedMcpOutput source => ToSdk(source),
            LibHostedSearchOutput source => ToSdk(source),
            _ => ToSdkUnrecognized<SdkHostedToolOutputUnrecognized>(value)
        };
    }

    /// <summary>
    /// Unrecognized outputs round-trip through Type and Content. An SDK output subclass outside
    /// this list and not the unrecognized wrapper throws InferenceContractException.
    /// </summary>
    internal static LibHostedToolOutput ToLibrary(SdkHostedToolOutput value)
    {
        return value switch
        {
            SdkHostedCodeOutput source => ToLibrary(source),
            SdkHostedDocumentSearchOutput source => ToLibrary(source),
            SdkHostedImageOutput source => ToLibrary(source),
            SdkHostedMcpOutput source => ToLibrary(source),
            SdkHostedSearchOutput source => ToLibrary(source),
            SdkHostedToolOutputUnrecognized source => ToLibraryUnrecognized<LibHostedToolOutput>(source.Type, source.Content, nameof(LlmHostedToolOutput)),
            _ => throw new InferenceContractException(nameof(LlmHostedToolOutput), value.GetType().Name)
        };
    }

    /// <summary>
    /// Auto, Generate and Edit map directly. An out-of-range library value is passed through
    /// UnknownWire and parsed instead of throwing.
    /// </summary>
    internal static SdkImageAction ToSdk(LibImageAction value)
    {
        return value switch
        {
            LibImageAction.Auto => SdkImageAction.Auto,
            LibImageAction.Generate => SdkImageAction.Generate,
            LibImageAction.Edit => SdkImageAction.Edit,
            _ => SdkImageAction.Parse(UnknownWire(value))
        };
    }

    /// <summary>
    /// Wire strings are matched exactly. For example "edit" maps to Edit, but "EDIT" throws
    /// InferenceContractException.
    /// </summary>
    internal static LibImageAction ToLibrary(SdkImageAction value)
    {
        return value.Value switch
        {
            "auto" => LibImageAction.Auto,
            "generate" => LibImageAction.Generate,
            "edit" => LibImageAction.Edit,
            _ => throw new InferenceContractException(nameof(LlmImageGenerationAction), value.Value)
        };
    }

    /// <summary>
    /// Nullable actions let an image tool leave its action unset; null passes through in both
    /// directions.
    /// </summary>
    internal static SdkImageAction? ToSdk(LibImageAction? value) => value is null ? null : ToSdk(value.Value);

    internal static LibImageAction? ToLibrary(SdkImageAction? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// The tool's only field, Action, is converted by one of the image-action overloads above.
    /// </summary>
    internal static SdkImageGenerationTool ToSdk(LibImageGenerationTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkImageGenerationTool(ToSdk(value.Action));
    }

    /// <summary>
    /// The tool's extension data is checked first, so an unmapped field fails before Action is
    /// converted.
    /// </summary>
    internal static LibImageGenerationTool ToLibrary(SdkImageGenerationTool value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(LlmImageGenerationTool));
        return new LibImageGenerationTool(ToLibrary(value.Action));
    }

    /// <summary>
    /// Three library attachment kinds are dispatched to their own overloads. Any other kind is
    /// wrapped as SdkMessageAttachmentUnrecognized by ToSdkUnrecognized.
    /// </summary>
    internal static SdkMessageAttachment ToSdk(LibMessageAttachment value)
    {
        return value switch
        {
            LibAttachment source => ToSdk(source),
            LibFileReference source => ToSdk(source),
            LibResourceAttachment source => ToSdk(source),
            _ => ToSdkUnrecognized<SdkMessageAttachmentUnrecognized>(value)
        };
    }
}
