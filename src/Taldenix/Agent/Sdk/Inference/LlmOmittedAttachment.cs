using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Slot stored on a <see cref="LlmAssistantMessage"/> for every
/// <see cref="LlmAttachment"/> part the engine declined to forward to the
/// selected provider.
/// </summary>
/// <param name="Kind">Upstream <c>kind</c> of the omitted attachment (closed enum, echoed verbatim).</param>
/// <param name="FileName">Upstream <c>fileName</c> of the omitted attachment.</param>
/// <param name="Index">Zero-based position of the dropped part among all parts of the same <paramref name="Kind"/>.</param>
/// <param name="ToolCallId">Carries forward the originating tool invocation when applicable.</param>
public sealed record LlmOmittedAttachment(
    LlmBinaryKind Kind,
    string FileName,
    int Index,
    string? ToolCallId = null)
{
    /// <summary>
    /// Open carrier for unrecognised sub-fields on the omitted-attachment object —
    /// preserved verbatim per engine forward-compat rule.
    /// </summary>
    [JsonExtensionData]
    public IReadOnlyDictionary<string, JsonElement>? ExtensionData { get; init; }
}
