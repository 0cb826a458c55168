using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Provider prompt-caching retention value.
/// Dedicated open enum (default <c>default</c>,
/// known extended value <c>extended</c>) rather than reusing the
/// general <see cref="LlmEnvelopeRetention"/> envelope-retention
/// carrier, because prompt-caching retention
/// vocabularies (e.g. Anthropic &lt;2 h extended) are out of band
/// from the engine-emitted envelope-retention vocabularies that
/// <c>LlmEnvelopeRetention</c> models.
/// </summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmPromptCacheRetention>))]
public readonly record struct LlmPromptCacheRetention : IOpenEnumeration<LlmPromptCacheRetention>
{
    /// <summary>
    /// Null only in a default(LlmPromptCacheRetention) instance. Every constructed value,
    /// recognised or not, holds a non-null string.
    /// </summary>
    private readonly string? value;

    private LlmPromptCacheRetention(string value) => this.value = value;

    public static LlmPromptCacheRetention Default { get; } = new("default");
    public static LlmPromptCacheRetention Extended { get; } = new("extended");

    public static IReadOnlyList<LlmPromptCacheRetention> Known { get; } =
        [Default, Extended];

    /// <summary>
    /// A default instance reads as "default" and equals Default. An uninitialised retention
    /// therefore serializes as "default" rather than as an empty value.
    /// </summary>
    public string Value => value ?? "default";

    public bool IsKnown => Known.Contains(this);

    /// <summary>
    /// Returns Default or Extended for those exact strings. Any other text, for example a
    /// provider-specific window name, becomes a new instance holding that text, with IsKnown false.
    /// </summary>
    public static LlmPromptCacheRetention Parse(string value) =>
        OpenEnumeration.Parse(value, static unknown => new LlmPromptCacheRetention(unknown));

    /// <summary>
    /// Equality is ordinal on Value, so set membership in LlmPromptCacheCapabilities.Retentions is
    /// case-sensitive, and a default instance matches Default.
    /// </summary>
    public bool Equals(LlmPromptCacheRetention other) =>
        string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
