using System.Text.Json;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Round-trip-safe carrier for open-enum union arms the SDK does not
/// specifically encode (forward-compat against future SDK versions
/// shipping new attachment kinds).
/// </summary>
/// <param name="Type">The wire <c>type</c> discriminator value.</param>
/// <param name="Content">
/// The verbatim knob body the engine emitted. The SDK preserves it
/// untouched so downstream consumers (CLI's <c>--json</c> byte-equality
/// round-trip) can re-emit it unchanged.
/// </param>
/// <remarks>
/// Pattern matches <c>ToolResultMediaUnrecognized</c> — typed
/// record with the discriminator name and the verbatim content slot from
/// the source element.
/// </remarks>
public sealed record LlmMessageAttachmentUnrecognized(string Type, JsonElement Content)
    : LlmMessageAttachment, IUnrecognizedJson<LlmMessageAttachmentUnrecognized>
{
    /// <summary>
    /// Static factory required by IUnrecognizedJson, so generic deserialization code can build this
    /// carrier from a discriminator and its element without knowing the concrete type. Both
    /// arguments are stored as given, with no validation or copying.
    /// </summary>
    public static LlmMessageAttachmentUnrecognized Create(string type, JsonElement content) =>
        new(type, content);
}
