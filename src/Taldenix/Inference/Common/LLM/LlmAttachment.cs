using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

/// <summary>
/// An image, document, audio, video, or other binary input supplied by the
/// caller. Model providers translate these into their native request forms.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record LlmAttachment : LlmMessageAttachment
{
    
    /// <summary>
    /// The kind of binary input that follows.
    /// </summary>
    public required LlmBinaryKind Kind
    {
        get => _kind;
        // Required, yet an enum value outside the defined members is not rejected here.
        init => _kind = value;
    }
    private readonly LlmBinaryKind _kind;

    
    /// <summary>
    /// The original or suggested file name, including its extension.
    /// </summary>
    public required string FileName
    {
        get => _fileName;
        init => _fileName = value;
    }
    private readonly string _fileName;

    
    /// <summary>
    /// The MIME media type, such as <c>image/png</c> or <c>application/pdf</c>.
    /// </summary>
    public string? MediaType
    {
        get => _mediaType;
        // Optional; null leaves media-type resolution to the provider translation.
        init => _mediaType = value;
    }
    private readonly string? _mediaType;

    
    /// <summary>
    /// The raw content of the attachment.
    /// </summary>
    public required System.ReadOnlyMemory<byte> Data
    {
        get => _data;
        // Held as memory without copying here, so the caller's buffer should not change after the
        // attachment is built.
        init => _data = value;
    }
    private readonly System.ReadOnlyMemory<byte> _data;
}
