using System;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// One text block the agent has disclosed through <see cref="ILlmAgentActionRecord.PresentContent(System.Collections.Generic.IReadOnlyList{LlmAgentPresentedContentBlock})"/>.
/// This is unverified presented material, not a factual medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedText([property: JsonRequired] string Text)
    : LlmAgentPresentedContentBlock {
    /// <summary>
    /// A positional parameter with an explicit property of the same name gets no generated backing
    /// field. This field seeds the value on the constructor path, so that path is validated the
    /// same way as the init path.
    /// </summary>
    private readonly string llmAgentPresentedTextText = CallerData.Required(Text);

    /// <inheritdoc cref="LlmAgentPresentedText"/>
    [JsonRequired]
    public string Text {
        get => llmAgentPresentedTextText;
        // Init runs for object initializers, `with` expressions and JSON deserialization, so every
        // route into Text goes through the same CallerData.Required check.
        init => llmAgentPresentedTextText = CallerData.Required(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedText { <redacted> }";
}

/// <summary>
/// One base64-encoded image block the agent has disclosed through
/// <see cref="ILlmAgentActionRecord.PresentContent(System.Collections.Generic.IReadOnlyList{LlmAgentPresentedContentBlock})"/>.
/// This is unverified presented material, not a factual medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedImage(
    [property: JsonRequired] ReadOnlyMemory<byte> Data,
    [property: JsonRequired] string MediaType,
    string? Uri = null)
    : LlmAgentPresentedContentBlock {
    private readonly string? llmAgentPresentedImageUri = Uri;
    /// <summary>
    /// ToArray takes a private copy. A caller that later writes to the array behind the passed
    /// memory cannot change this record's bytes.
    /// </summary>
    private readonly ReadOnlyMemory<byte> llmAgentPresentedImageData = Data.ToArray();
    /// <summary>
    /// MediaType is checked by CallerData.Required, while Uri on the line above is kept as given,
    /// including null.
    /// </summary>
    private readonly string llmAgentPresentedImageMediaType = CallerData.Required(MediaType);

    /// <inheritdoc cref="LlmAgentPresentedImage"/>
    public string? Uri {
        get => llmAgentPresentedImageUri;
        init => llmAgentPresentedImageUri = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedImage"/>
    [JsonRequired]
    public ReadOnlyMemory<byte> Data {
        get => llmAgentPresentedImageData;
        // The copy happens again on init, so `with` and deserialized values are detached from
        // their source buffer too. Every set allocates a new array of Data.Length bytes.
        init => llmAgentPresentedImageData = value.ToArray();
    }

    /// <inheritdoc cref="LlmAgentPresentedImage"/>
    [JsonRequired]
    public string MediaType {
        get => llmAgentPresentedImageMediaType;
        init => llmAgentPresentedImageMediaType = CallerData.Required(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedImage { <redacted> }";
}

/// <summary>
/// One base64-encoded audio block the agent has disclosed through
/// <see cref="ILlmAgentActionRecord.PresentContent(System.Collections.Generic.IReadOnlyList{LlmAgentPresentedContentBlock})"/>.
/// This is unverified presented material, not a factual medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedAudio(
    [property: JsonRequired] ReadOnlyMemory<byte> Data,
    [property: JsonRequired] string MediaType)
    : LlmAgentPresentedContentBlock {
    /// <summary>
    /// Copied for the same reason as LlmAgentPresentedImage.Data: the record must not share a
    /// buffer with its caller.
    /// </summary>
    private readonly ReadOnlyMemory<byte> llmAgentPresentedAudioData = Data.ToArray();
    private readonly string llmAgentPresentedAudioMediaType = CallerData.Required(MediaType);

    /// <inheritdoc cref="LlmAgentPresentedAudio"/>
    [JsonRequired]
    public ReadOnlyMemory<byte> Data {
        get => llmAgentPresentedAudioData;
        // Copied again so `with` and deserialization cannot alias an outside buffer.
        init => llmAgentPresentedAudioData = value.ToArray();
    }

    /// <inheritdoc cref="LlmAgentPresentedAudio"/>
    [JsonRequired]
    public string MediaType {
        get => llmAgentPresentedAudioMediaType;
        init => llmAgentPresentedAudioMediaType = CallerData.Required(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedAudio { <redacted> }";
}

/// <summary>
/// One resource-link block the agent has disclosed through
/// <see cref="ILlmAgentActionRecord.PresentContent(System.Collections.Generic.IReadOnlyList{LlmAgentPresentedContentBlock})"/>.
/// This is unverified presented material, not a factual medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedResourceLink(
    [property: JsonRequired] string Uri,
    [property: JsonRequired] string Name,
    string? Title,
    string? Description,
    string? MediaType,
    long? SizeBytes)
    : LlmAgentPresentedContentBlock {
    /// <summary>
    /// Title, Description and MediaType are optional and stored unchecked. Only Uri, Name and
    /// SizeBytes go through CallerData.
    /// </summary>
    private readonly string? llmAgentPresentedResourceLinkTitle = Title;
    private readonly string? llmAgentPresentedResourceLinkDescription = Description;
    private readonly string? llmAgentPresentedResourceLinkMediaType = MediaType;
    private readonly string llmAgentPresentedResourceLinkUri = CallerData.Required(Uri);
    private readonly string llmAgentPresentedResourceLinkName = CallerData.Required(Name);
    /// <summary>
    /// SizeBytes goes through CallerData.Size on both the constructor and init paths, so both paths
    /// hold the value to the same rule.
    /// </summary>
    private readonly long? llmAgentPresentedResourceLinkSizeBytes = CallerData.Size(SizeBytes);

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    public string? Title {
        get => llmAgentPresentedResourceLinkTitle;
        init => llmAgentPresentedResourceLinkTitle = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    public string? Description {
        get => llmAgentPresentedResourceLinkDescription;
        init => llmAgentPresentedResourceLinkDescription = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    public string? MediaType {
        get => llmAgentPresentedResourceLinkMediaType;
        init => llmAgentPresentedResourceLinkMediaType = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    [JsonRequired]
    public string Uri {
        get => llmAgentPresentedResourceLinkUri;
        init => llmAgentPresentedResourceLinkUri = CallerData.Required(value);
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    [JsonRequired]
    public string Name {
        get => llmAgentPresentedResourceLinkName;
        init => llmAgentPresentedResourceLinkName = CallerData.Required(value);
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceLink"/>
    public long? SizeBytes {
        get => llmAgentPresentedResourceLinkSizeBytes;
        // The same CallerData.Size call as the field initializer, so `with` cannot get past it.
        init => llmAgentPresentedResourceLinkSizeBytes = CallerData.Size(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedResourceLink { <redacted> }";
}

/// <summary>
/// UTF-8 text resource body carried by an embedded resource presentation block.
/// This is unverified presented material from an agent, tool, or resource and
/// not a factual medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedResourceText(
    [property: JsonRequired] string Uri,
    string? MediaType,
    [property: JsonRequired] string Text)
    : LlmAgentPresentedResourceBody {
    private readonly string? llmAgentPresentedResourceTextMediaType = MediaType;
    private readonly string llmAgentPresentedResourceTextUri = CallerData.Required(Uri);
    /// <summary>
    /// Both Uri and Text are required here. MediaType may be null.
    /// </summary>
    private readonly string llmAgentPresentedResourceTextText = CallerData.Required(Text);

    /// <inheritdoc cref="LlmAgentPresentedResourceText"/>
    public string? MediaType {
        get => llmAgentPresentedResourceTextMediaType;
        init => llmAgentPresentedResourceTextMediaType = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceText"/>
    [JsonRequired]
    public string Uri {
        get => llmAgentPresentedResourceTextUri;
        init => llmAgentPresentedResourceTextUri = CallerData.Required(value);
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceText"/>
    [JsonRequired]
    public string Text {
        get => llmAgentPresentedResourceTextText;
        init => llmAgentPresentedResourceTextText = CallerData.Required(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedResourceText { <redacted> }";
}

/// <summary>
/// UTF-8 binary resource body carried by an embedded resource presentation
/// block. Binary resources are presented as base64 bytes. This is unverified
/// presented material from an agent, tool, or resource and not a factual
/// medical-record artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedResourceBytes(
    [property: JsonRequired] string Uri,
    string? MediaType,
    [property: JsonRequired] ReadOnlyMemory<byte> Data)
    : LlmAgentPresentedResourceBody {
    private readonly string? llmAgentPresentedResourceBytesMediaType = MediaType;
    private readonly string llmAgentPresentedResourceBytesUri = CallerData.Required(Uri);
    /// <summary>
    /// The bytes are copied so that the embedded body stays fixed after construction.
    /// </summary>
    private readonly ReadOnlyMemory<byte> llmAgentPresentedResourceBytesData = Data.ToArray();

    /// <inheritdoc cref="LlmAgentPresentedResourceBytes"/>
    public string? MediaType {
        get => llmAgentPresentedResourceBytesMediaType;
        init => llmAgentPresentedResourceBytesMediaType = value;
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceBytes"/>
    [JsonRequired]
    public string Uri {
        get => llmAgentPresentedResourceBytesUri;
        init => llmAgentPresentedResourceBytesUri = CallerData.Required(value);
    }

    /// <inheritdoc cref="LlmAgentPresentedResourceBytes"/>
    [JsonRequired]
    public ReadOnlyMemory<byte> Data {
        get => llmAgentPresentedResourceBytesData;
        // Copied on init as well. Equality on ReadOnlyMemory compares the buffer reference, not
        // the bytes, so two records built from equal bytes compare unequal.
        init => llmAgentPresentedResourceBytesData = value.ToArray();
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedResourceBytes { <redacted> }";
}

/// <summary>
/// One embedded resource presentation block. This is unverified presented
/// material from an agent, tool, or resource and not a factual medical-record
/// artifact.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAgentPresentedEmbeddedResource(
    [property: JsonRequired] LlmAgentPresentedResourceBody Resource)
    : LlmAgentPresentedContentBlock {
    /// <summary>
    /// The nested body is checked here, but its own contents are left to the body type's own
    /// initializers.
    /// </summary>
    private readonly LlmAgentPresentedResourceBody llmAgentPresentedEmbeddedResourceResource =
        CallerData.Required(Resource);

    /// <inheritdoc cref="LlmAgentPresentedEmbeddedResource"/>
    [JsonRequired]
    public LlmAgentPresentedResourceBody Resource {
        get => llmAgentPresentedEmbeddedResourceResource;
        // A `with` expression that replaces Resource goes through the same check.
        init => llmAgentPresentedEmbeddedResourceResource = CallerData.Required(value);
    }

    /// <inheritdoc/>
    public override string ToString() => "LlmAgentPresentedEmbeddedResource { <redacted> }";
}
