/*
 * Models speech input as a closed polymorphic record family whose "type" discriminator is
 * "binary", "url" or "resource". Each derived record disallows unmapped JSON members and marks its
 * payload as required. Payload properties run through SpeechData.Required in both the positional
 * initializer and the init accessor, so constructors and with-expressions are validated alike.
 * Every ToString override hides the payload.
 */
using System.Text.Json.Serialization;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Inference.Common.STT;

/// <summary>
/// A declared, serializable speech input form.
/// </summary>
[JsonPolymorphic(
    TypeDiscriminatorPropertyName = "type",
    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(BinarySpeechInput), "binary")]
[JsonDerivedType(typeof(UrlSpeechInput), "url")]
[JsonDerivedType(typeof(ResourceSpeechInput), "resource")]
public abstract record SpeechTranscriptionInput
{
    /// <summary>
    /// A private protected constructor lets only derived types in this assembly inherit, which
    /// keeps the set of forms equal to the declared discriminators.
    /// </summary>
    private protected SpeechTranscriptionInput()
    {
    }
}

/// <summary>
/// Bounded caller-owned bytes.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BinarySpeechInput(
    string ContentType,
    ReadOnlyMemory<byte> Data,
    string? FileName = null) : SpeechTranscriptionInput
{
    /// <summary>
    /// FileName is optional and unvalidated; null is the default.
    /// </summary>
    public string? FileName { get; init; } = FileName;

    [JsonRequired]
    public string ContentType
    {
        get => field;
        init => field = SpeechData.Required(value);
    } = SpeechData.Required(ContentType);

    [JsonRequired]
    public ReadOnlyMemory<byte> Data
    {
        get => field;
        // ToArray copies the bytes on every assignment, both here and in the initializer below.
        // Changes the caller later makes to its own buffer therefore never reach the record.
        init => field = value.ToArray();
    } = Data.ToArray();

    /// <summary>
    /// The replaced ToString keeps audio bytes, content type and file name out of logs and debugger
    /// output.
    /// </summary>
    public override string ToString() => "BinarySpeechInput { <data> }";
}

/// <summary>
/// Provider-retrievable audio.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record UrlSpeechInput(Uri Url) : SpeechTranscriptionInput
{
    [JsonRequired]
    public Uri Url { get; init => field = SpeechData.Required(value); } = SpeechData.Required(Url);

    public override string ToString() => "UrlSpeechInput { <data> }";
}

/// <summary>
/// A caller-owned provider resource from another Common contract.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ResourceSpeechInput(InferenceResourceReference Resource) : SpeechTranscriptionInput
{
    [JsonRequired]
    public InferenceResourceReference Resource
    {
        get => field;
        init => field = SpeechData.Required(value);
    } = SpeechData.Required(Resource);

    public override string ToString() => "ResourceSpeechInput { <data> }";
}
