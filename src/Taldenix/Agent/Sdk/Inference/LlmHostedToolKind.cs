/*
 * Represents hosted-tool kinds as an open set of strings: eight named instances, a Known list of
 * them, and Parse, which can also yield instances for other strings. Equality, hashing and
 * ToString all go through Value, so a default instance, whose field is null, behaves as
 * web-search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Hosted-tool kinds the SDK currently understands. Maps to <c>LLM-HOSTED-TOOL-KIND.json</c>.
/// </summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmHostedToolKind>))]
public readonly record struct LlmHostedToolKind : IOpenEnumeration<LlmHostedToolKind>
{
    private readonly string? value;

    private LlmHostedToolKind(string value) => this.value = value;

    public static LlmHostedToolKind WebSearch { get; } = new("web-search");

    public static LlmHostedToolKind SocialSearch { get; } = new("social-search");

    public static LlmHostedToolKind CodeExecution { get; } = new("code-execution");

    public static LlmHostedToolKind ImageGeneration { get; } = new("image-generation");

    public static LlmHostedToolKind DocumentSearch { get; } = new("document-search");

    public static LlmHostedToolKind RemoteMcp { get; } = new("remote-mcp");

    public static LlmHostedToolKind ImageUnderstanding { get; } = new("image-understanding");

    public static LlmHostedToolKind VideoUnderstanding { get; } = new("video-understanding");

    public static IReadOnlyList<LlmHostedToolKind> Known { get; } =
        [WebSearch, SocialSearch, CodeExecution, ImageGeneration, DocumentSearch, RemoteMcp, ImageUnderstanding, VideoUnderstanding];

    /// <summary>
    /// A default(LlmHostedToolKind) has a null field and reads as "web-search", so it equals
    /// WebSearch and counts as known.
    /// </summary>
    public string Value => value ?? "web-search";

    public bool IsKnown => Known.Contains(this);

    /// <summary>
    /// The lambda wraps a string that is not one of the named values in a new instance.
    /// </summary>
    public static LlmHostedToolKind Parse(string value)
        => OpenEnumeration.Parse<LlmHostedToolKind>(value, unknown => new LlmHostedToolKind(unknown));

    /// <summary>
    /// The comparison is ordinal and case-sensitive: "Web-Search" is not equal to WebSearch, so its
    /// IsKnown is false.
    /// </summary>
    public bool Equals(LlmHostedToolKind other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
