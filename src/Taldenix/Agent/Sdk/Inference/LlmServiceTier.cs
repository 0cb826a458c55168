/*
 * An open enumeration of service tiers with four named values. Parse wraps any other string
 * unchanged, and JSON uses the open-enum converter.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json.Serialization;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmServiceTier>))]
public readonly record struct LlmServiceTier : IOpenEnumeration<LlmServiceTier>
{
    private readonly string value;
    private LlmServiceTier(string value) => this.value = value;
    /// <summary>
    /// A default struct has a null field and reports "auto", so default(LlmServiceTier) equals
    /// Auto.
    /// </summary>
    public string Value => value ?? Auto.Value;
    public bool IsKnown => Known.Contains(this);
    public static LlmServiceTier Parse(string value) => OpenEnumeration.Parse(value, static unknown => new LlmServiceTier(unknown));
    public static LlmServiceTier Auto { get; } = new("auto");
    /// <summary>
    /// The lowercased nameof values are "economy", "standard" and "fast".
    /// </summary>
    public static LlmServiceTier Economy { get; } = new(nameof(Economy).ToLowerInvariant());
    public static LlmServiceTier Standard { get; } = new(nameof(Standard).ToLowerInvariant());
    public static LlmServiceTier Fast { get; } = new(nameof(Fast).ToLowerInvariant());
    public static IReadOnlyList<LlmServiceTier> Known { get; } = [Auto, Economy, Standard, Fast];
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Fast" and "fast" are different tiers, and
    /// only the second is known.
    /// </summary>
    public bool Equals(LlmServiceTier other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}
