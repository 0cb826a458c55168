/*
 * Translates inference contracts between the agent SDK types and the inference library types in
 * both directions, with paired SdkX/LibX aliases so the static type of the argument picks each
 * ToSdk/ToLibrary overload. Record-like contracts are rebuilt field by field, and nested values go
 * back through the matching overload, lists through List with a per-item converter. Polymorphic
 * bases dispatch on runtime type to the concrete overloads and fall back to the Unrecognized
 * helpers. Enum mirrors map named members directly, and each concrete SDK-to-library conversion
 * calls RejectUnmapped on the incoming ExtensionData before it builds the result.
 */
using Taldenix.Agent.Sdk.Inference;

using SdkEmbedding = Taldenix.Agent.Sdk.Inference.EmbeddingInput;
using LibEmbedding = Taldenix.Inference.Common.Embedding.EmbeddingInput;

using SdkMedia = Taldenix.Agent.Sdk.Inference.MediaEmbeddingInput;
using LibMedia = Taldenix.Inference.Common.Embedding.MediaEmbeddingInput;

using SdkText = Taldenix.Agent.Sdk.Inference.TextEmbeddingInput;
using LibText = Taldenix.Inference.Common.Embedding.TextEmbeddingInput;

using SdkEkind = Taldenix.Agent.Sdk.Inference.EmbeddingInputKind;
using LibEkind = Taldenix.Inference.Common.Embedding.EmbeddingInputKind;

using SdkReq = Taldenix.Agent.Sdk.Inference.EmbeddingRequest;
using LibReq = Taldenix.Inference.Common.Embedding.EmbeddingRequest;

using SdkAttach = Taldenix.Agent.Sdk.Inference.LlmAttachment;
using LibAttach = Taldenix.Inference.Common.LLM.LlmAttachment;

using SdkBkind = Taldenix.Agent.Sdk.Inference.LlmBinaryKind;
using LibBkind = Taldenix.Inference.Common.LLM.LlmBinaryKind;

using SdkCall = Taldenix.Agent.Sdk.Inference.LlmClientToolCall;
using LibCall = Taldenix.Inference.Common.LLM.LlmClientToolCall;

using SdkShellCall = Taldenix.Agent.Sdk.Inference.LlmShellCall;
using LibShellCall = Taldenix.Inference.Common.LLM.LlmShellCall;

using SdkToolCall = Taldenix.Agent.Sdk.Inference.LlmToolCall;
using LibToolCall = Taldenix.Inference.Common.LLM.LlmToolCall;

using SdkDef = Taldenix.Agent.Sdk.Inference.LlmClientToolDefinition;
using LibDef = Taldenix.Inference.Common.LLM.LlmClientToolDefinition;

using SdkShellTool = Taldenix.Agent.Sdk.Inference.LlmShellTool;
using LibShellTool = Taldenix.Inference.Common.LLM.LlmShellTool;

using SdkToolDef = Taldenix.Agent.Sdk.Inference.LlmToolDefinition;
using LibToolDef = Taldenix.Inference.Common.LLM.LlmToolDefinition;

using SdkResult = Taldenix.Agent.Sdk.Inference.LlmClientToolResult;
using LibResult = Taldenix.Inference.Common.LLM.LlmClientToolResult;

using SdkShellResult = Taldenix.Agent.Sdk.Inference.LlmShellCallResult;
using LibShellResult = Taldenix.Inference.Common.LLM.LlmShellCallResult;

using SdkToolResult = Taldenix.Agent.Sdk.Inference.LlmToolResult;
using LibToolResult = Taldenix.Inference.Common.LLM.LlmToolResult;

using SdkCode = Taldenix.Agent.Sdk.Inference.LlmCodeExecutionTool;
using LibCode = Taldenix.Inference.Common.LLM.LlmCodeExecutionTool;

using SdkCont = Taldenix.Agent.Sdk.Inference.LlmContinuationState;
using LibCont = Taldenix.Inference.Common.LLM.LlmContinuationState;

using SdkDocs = Taldenix.Agent.Sdk.Inference.LlmDocumentSearchTool;
using LibDocs = Taldenix.Inference.Common.LLM.LlmDocumentSearchTool;

using SdkRef = Taldenix.Agent.Sdk.Inference.LlmFileReference;
using LibRef = Taldenix.Inference.Common.LLM.LlmFileReference;

using SdkOut = Taldenix.Agent.Sdk.Inference.LlmHostedCodeOutput;
using LibOut = Taldenix.Inference.Common.LLM.LlmHostedCodeOutput;

using SdkDmatch = Taldenix.Agent.Sdk.Inference.LlmHostedDocumentMatch;
using LibDmatch = Taldenix.Inference.Common.LLM.LlmHostedDocumentMatch;

using SdkDsearch = Taldenix.Agent.Sdk.Inference.LlmHostedDocumentSearchOutput;
using LibDsearch = Taldenix.Inference.Common.LLM.LlmHostedDocumentSearchOutput;

using SdkSupport = Taldenix.Agent.Sdk.Inference.InferenceSupport;
using LibSupport = Taldenix.Inference.Common.InferenceSupport;




namespace Taldenix.Agent.Host.Core.Inference;

/// <summary>
/// Converts library value/configuration contracts to SDK mirrors and back. Required missing data
/// throws ArgumentNullException; enum values that the host does not name are carried over through
/// the SDK's Parse of their wire value.
/// </summary>
internal static partial class InferenceMirror
{
    // Polymorphic embedding input. The Unrecognized fallback is keyed off the built-in concrete
    // mirror types.
    internal static SdkEmbedding ToSdk(LibEmbedding value) =>
        value is LibMedia media ? ToSdk(media) :
        value is LibText text ? ToSdk(text) :
        ToSdkUnrecognized<EmbeddingInputUnrecognized>(value);

    /// <summary>
    /// Switch arms are tested in order, so the first matching concrete SDK type wins. An
    /// EmbeddingInputUnrecognized is rebuilt from its stored Type and Content. Any other subclass
    /// of the SDK base throws InferenceContractException with the runtime type name.
    /// </summary>
    internal static LibEmbedding ToLibrary(SdkEmbedding value) => value switch
    {
        SdkMedia media => ToLibrary(media),
        SdkText text => ToLibrary(text),
        EmbeddingInputUnrecognized unknown => ToLibraryUnrecognized<LibEmbedding>(unknown.Type, unknown.Content, "EmbeddingInput"),
        _ => throw new InferenceContractException("EmbeddingInput", value.GetType().Name)
    };

    /// <summary>
    /// Both named members map one-to-one. Any other library value is turned into its wire string
    /// and parsed by the SDK type, so this direction does not throw for an unnamed member.
    /// </summary>
    internal static SdkEkind ToSdk(LibEkind value) => value switch
    {
        LibEkind.Document => SdkEkind.Document,
        LibEkind.Query => SdkEkind.Query,
        _ => SdkEkind.Parse(UnknownWire(value)),
    };

    /// <summary>
    /// This direction matches on the SDK wire string and is stricter than ToSdk. Value "query"
    /// gives LibEkind.Query, but a value such as "passage" throws
    /// InferenceContractException("EmbeddingInputKind", "passage") instead of passing through.
    /// </summary>
    internal static LibEkind ToLibrary(SdkEkind value) => value.Value switch
    {
        "document" => LibEkind.Document,
        "query" => LibEkind.Query,
        _ => throw new InferenceContractException("EmbeddingInputKind", value.Value),
    };

    /// <summary>
    /// Null stays null; otherwise this defers to the non-nullable overload, so its fallback rules
    /// apply unchanged.
    /// </summary>
    internal static SdkEkind? ToSdk(LibEkind? value) => value is null ? null : ToSdk(value.Value);

    /// <summary>
    /// Null stays null; a present value can still throw through the non-nullable overload on an
    /// unlisted wire string.
    /// </summary>
    internal static LibEkind? ToLibrary(SdkEkind? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Only Inputs and Kind need conversion. ModelId, Instruction, Dimensions and Truncate are
    /// assigned as they are.
    /// </summary>
    internal static SdkReq ToSdk(LibReq value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkReq
        {
            ModelId = value.ModelId,
            Inputs = List(value.Inputs, item => ToSdk(item)),
            Kind = ToSdk(value.Kind),
            Instruction = value.Instruction,
            Dimensions = value.Dimensions,
            Truncate = value.Truncate,
        };
    }

    internal static LibReq ToLibrary(SdkReq value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // RejectUnmapped runs before any nested conversion, so if it throws, no input is
        // converted. Each input gets its own ExtensionData check when it reaches the media or text
        // overload.
        RejectUnmapped(value.ExtensionData, "EmbeddingRequest");
        return new LibReq
        {
            ModelId = value.ModelId,
            Inputs = List(value.Inputs, item => ToLibrary(item)),
            Kind = ToLibrary(value.Kind),
            Instruction = value.Instruction,
            Dimensions = value.Dimensions,
            Truncate = value.Truncate,
        };
    }

    /// <summary>
    /// The only field, Media, is converted through its own overload rather than assigned.
    /// </summary>
    internal static SdkMedia ToSdk(LibMedia value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkMedia(ToSdk(value.Media));
    }

    /// <summary>
    /// Checks ExtensionData first, then converts the nested Media through the matching ToLibrary
    /// overload.
    /// </summary>
    internal static LibMedia ToLibrary(SdkMedia value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "MediaEmbeddingInput");
        return new LibMedia(ToLibrary(value.Media));
    }

    /// <summary>
    /// Text and Title pass straight into the constructor with no conversion.
    /// </summary>
    internal static SdkText ToSdk(LibText value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkText(value.Text, value.Title);
    }

    /// <summary>
    /// Same shape as the SDK direction, with the ExtensionData check added before construction.
    /// </summary>
    internal static LibText ToLibrary(SdkText value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "TextEmbeddingInput");
        return new LibText(value.Text, value.Title);
    }

    /// <summary>
    /// Each of the three named members maps to its SDK counterpart. Unnamed library values go
    /// through UnknownWire and the SDK Parse rather than throwing.
    /// </summary>
    internal static SdkSupport ToSdk(LibSupport value) => value switch
    {
        LibSupport.Unknown => SdkSupport.Unknown,
        LibSupport.Supported => SdkSupport.Supported,
        LibSupport.Unsupported => SdkSupport.Unsupported,
        _ => SdkSupport.Parse(UnknownWire(value)),
    };

    /// <summary>
    /// Accepts only the three wire strings "unknown", "supported" and "unsupported"; any other
    /// string throws InferenceContractException tagged "InferenceSupport".
    /// </summary>
    internal static LibSupport ToLibrary(SdkSupport value) => value.Value switch
    {
        "unknown" => LibSupport.Unknown,
        "supported" => LibSupport.Supported,
        "unsupported" => LibSupport.Unsupported,
        _ => throw new InferenceContractException("InferenceSupport", value.Value),
    };

    /// <summary>
    /// Null is preserved; a non-null value uses the overload above.
    /// </summary>
    internal static SdkSupport? ToSdk(LibSupport? value) => value is null ? null : ToSdk(value.Value);

    /// <summary>
    /// Null is preserved; a non-null value can throw through the strict overload above.
    /// </summary>
    internal static LibSupport? ToLibrary(SdkSupport? value) => value is null ? null : ToLibrary(value.Value);

    /// <summary>
    /// Only Kind is mapped through an enum overload. FileName, MediaType and Data are assigned as
    /// they are.
    /// </summary>
    internal static SdkAttach ToSdk(LibAttach value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkAttach
        {
            Kind = ToSdk(value.Kind),
            FileName = value.FileName,
            MediaType = value.MediaType,
            Data = value.Data,
        };
    }

    /// <summary>
    /// After the ExtensionData check, Kind goes through the strict SDK-to-library enum mapping, so
    /// an unlisted kind string makes the whole attachment conversion throw.
    /// </summary>
    internal static LibAttach ToLibrary(SdkAttach value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmAttachment");
        return new LibAttach
        {
            Kind = ToLibrary(value.Kind),
            FileName = value.FileName,
            MediaType = value.MediaType,
            Data = value.Data,
        };
    }

    /// <summary>
    /// Four named members map directly; any other library value is parsed from its wire string.
    /// </summary>
    internal static SdkBkind ToSdk(LibBkind value) => value switch
    {
        LibBkind.Image => SdkBkind.Image,
        LibBkind.Document => SdkBkind.Document,
        LibBkind.Audio => SdkBkind.Audio,
        LibBkind.Other => SdkBkind.Other,
        _ => SdkBkind.Parse(UnknownWire(value)),
    };

    /// <summary>
    /// For example, Value "audio" gives LibBkind.Audio, while an unlisted string throws with the
    /// tag "LlmBinaryKind".
    /// </summary>
    internal static LibBkind ToLibrary(SdkBkind value) => value.Value switch
    {
        "image" => LibBkind.Image,
        "document" => LibBkind.Document,
        "audio" => LibBkind.Audio,
        "other" => LibBkind.Other,
        _ => throw new InferenceContractException("LlmBinaryKind", value.Value),
    };

    /// <summary>
    /// Null passes through; otherwise this defers to the non-nullable mapping.
    /// </summary>
    internal static SdkBkind? ToSdk(LibBkind? value) => value is null ? null : ToSdk(value.Value);

    /// <summary>
    /// Null passes through; otherwise the strict string match above applies.
    /// </summary>
    internal static LibBkind? ToLibrary(SdkBkind? value) => value is null ? null : ToLibrary(value.Value);

    // Polymorphic client tools. The Unrecognized fallback is keyed off the built-in concrete
    // mirror types.
    internal static SdkCall ToSdk(LibCall value) => value switch
    {
        LibShellCall call => ToSdk(call),
        LibToolCall call => ToSdk(call),
        _ => ToSdkUnrecognized<LlmClientToolCallUnrecognized>(value)
    };

    /// <summary>
    /// A shell call or a tool call goes to its concrete overload. The Unrecognized mirror is
    /// rebuilt from Type and Content, and any other SDK subclass throws with its runtime type name.
    /// </summary>
    internal static LibCall ToLibrary(SdkCall value) => value switch
    {
        SdkShellCall call => ToLibrary(call),
        SdkToolCall call => ToLibrary(call),
        LlmClientToolCallUnrecognized unknown => ToLibraryUnrecognized<LibCall>(unknown.Type, unknown.Content, "LlmClientToolCall"),
        _ => throw new InferenceContractException("LlmClientToolCall", value.GetType().Name)
    };

    /// <summary>
    /// Dispatches on the runtime type of the library definition. A shell tool is tested before a
    /// tool definition, and anything else falls back to LlmClientToolDefinitionUnrecognized.
    /// </summary>
    internal static SdkDef ToSdk(LibDef value) => value switch
    {
        LibShellTool shell => ToSdk(shell),
        LibToolDef definition => ToSdk(definition),
        _ => ToSdkUnrecognized<LlmClientToolDefinitionUnrecognized>(value)
    };

    /// <summary>
    /// Mirror of the dispatch above for SDK definitions, with the same Unrecognized recovery and
    /// the same exception for an unmatched subclass.
    /// </summary>
    internal static LibDef ToLibrary(SdkDef value) => value switch
    {
        SdkShellTool shell => ToLibrary(shell),
        SdkToolDef definition => ToLibrary(definition),
        LlmClientToolDefinitionUnrecognized unknown => ToLibraryUnrecognized<LibDef>(unknown.Type, unknown.Content, "LlmClientToolDefinition"),
        _ => throw new InferenceContractException("LlmClientToolDefinition", value.GetType().Name)
    };

    /// <summary>
    /// Shell results are checked first, then tool results. Other library results become
    /// LlmClientToolResultUnrecognized.
    /// </summary>
    internal static SdkResult ToSdk(LibResult value) => value switch
    {
        LibShellResult result => ToSdk(result),
        LibToolResult resultType => ToSdk(resultType),
        _ => ToSdkUnrecognized<LlmClientToolResultUnrecognized>(value)
    };

    /// <summary>
    /// The concrete SDK results are converted directly, and the Unrecognized form is rebuilt from
    /// its stored Type and Content under the tag "LlmClientToolResult".
    /// </summary>
    internal static LibResult ToLibrary(SdkResult value) => value switch
    {
        SdkShellResult result => ToLibrary(result),
        SdkToolResult resultType => ToLibrary(resultType),
        LlmClientToolResultUnrecognized unknown => ToLibraryUnrecognized<LibResult>(unknown.Type, unknown.Content, "LlmClientToolResult"),
        _ => throw new InferenceContractException("LlmClientToolResult", value.GetType().Name)
    };

    /// <summary>
    /// The code-execution tool carries no fields here, so after the null check a new empty SDK
    /// instance is all that is produced.
    /// </summary>
    internal static SdkCode ToSdk(LibCode value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkCode();
    }

    /// <summary>
    /// Since nothing is copied, RejectUnmapped on ExtensionData is the only step that looks at the
    /// content of the SDK object.
    /// </summary>
    internal static LibCode ToLibrary(SdkCode value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmCodeExecutionTool");
        return new LibCode();
    }

    /// <summary>
    /// All seven fields, including the token counts and Payload, are assigned one-to-one without
    /// conversion.
    /// </summary>
    internal static SdkCont ToSdk(LibCont value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkCont
        {
            FormatVersion = value.FormatVersion,
            ImplementationId = value.ImplementationId,
            ModelId = value.ModelId,
            ScopeId = value.ScopeId,
            Payload = value.Payload,
            InputTokens = value.InputTokens,
            OutputTokens = value.OutputTokens,
        };
    }

    /// <summary>
    /// Runs the ExtensionData check, then assigns the same seven fields back by name.
    /// </summary>
    internal static LibCont ToLibrary(SdkCont value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmContinuationState");
        return new LibCont
        {
            FormatVersion = value.FormatVersion,
            ImplementationId = value.ImplementationId,
            ModelId = value.ModelId,
            ScopeId = value.ScopeId,
            Payload = value.Payload,
            InputTokens = value.InputTokens,
            OutputTokens = value.OutputTokens,
        };
    }

    /// <summary>
    /// CollectionIds and MaxResults go positionally into the constructor unchanged.
    /// </summary>
    internal static SdkDocs ToSdk(LibDocs value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkDocs(value.CollectionIds, value.MaxResults);
    }

    /// <summary>
    /// After the ExtensionData check, the two fields are passed back positionally in the same
    /// order.
    /// </summary>
    internal static LibDocs ToLibrary(SdkDocs value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmDocumentSearchTool");
        return new LibDocs(value.CollectionIds, value.MaxResults);
    }

    /// <summary>
    /// Wraps the converted File in a new SDK reference, using the overload that matches the type of
    /// File.
    /// </summary>
    internal static SdkRef ToSdk(LibRef value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkRef(ToSdk(value.File));
    }

    /// <summary>
    /// Checks ExtensionData, then converts File in the library direction before wrapping it.
    /// </summary>
    internal static LibRef ToLibrary(SdkRef value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmFileReference");
        return new LibRef(ToLibrary(value.File));
    }

    /// <summary>
    /// Code, Logs and ImageUrls go to the constructor unchanged. Resources keeps the difference
    /// between null and a list: null stays null, and a present list is converted item by item.
    /// </summary>
    internal static SdkOut ToSdk(LibOut value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkOut(value.Code, value.Logs, value.ImageUrls) { Resources = value.Resources is null ? null : List(value.Resources, item => ToSdk(item)) };
    }

    /// <summary>
    /// Same null-preserving handling of Resources as the SDK direction, with each item going
    /// through its ToLibrary overload after the ExtensionData check.
    /// </summary>
    internal static LibOut ToLibrary(SdkOut value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmHostedCodeOutput");
        return new LibOut(value.Code, value.Logs, value.ImageUrls) { Resources = value.Resources is null ? null : List(value.Resources, item => ToLibrary(item)) };
    }

    /// <summary>
    /// FileId, FileName, Score and Text are passed positionally and unchanged.
    /// </summary>
    internal static SdkDmatch ToSdk(LibDmatch value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkDmatch(value.FileId, value.FileName, value.Score, value.Text);
    }

    /// <summary>
    /// Checks ExtensionData, then rebuilds the match from the same four positional values.
    /// </summary>
    internal static LibDmatch ToLibrary(SdkDmatch value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, "LlmHostedDocumentMatch");
        return new LibDmatch(value.FileId, value.FileName, value.Score, value.Text);
    }

    /// <summary>
    /// Both Results and Resources keep null as null. A present Results list has each match
    /// converted, and a present Resources list has each item converted through its own overload.
    /// </summary>
    internal static SdkDsearch ToSdk(LibDsearch value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new SdkDsearch(value.Results is null ? null : List(value.Results, item => ToSdk(item))) { Resources = value.Resources is null ? null : List(value.Resources, item => ToSdk(item)) };
    }
}
