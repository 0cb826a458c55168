/*
 * An open enumeration of reasoning levels with seven named values. Parse passes a factory that
 * wraps any unrecognised string unchanged, and JSON goes through the open-enum converter, so
 * unrecognised levels are still carried.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System.Text.Json.Serialization;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmReasoningLevel>))]
public readonly record struct LlmReasoningLevel : IOpenEnumeration<LlmReasoningLevel>
{
    private readonly string value;
    private LlmReasoningLevel(string value) { this.value = value; }
    /// <summary>
    /// A default struct has a null field, so Value reports "none". Because equality and hashing use
    /// Value, default(LlmReasoningLevel) equals None.
    /// </summary>
    public string Value => value ?? None.Value;
    /// <summary>
    /// Known.Contains uses the ordinal Equals below, so a wrapped "High" is not known while "high"
    /// is.
    /// </summary>
    public bool IsKnown => Known.Contains(this);
    public static LlmReasoningLevel Parse(string value) => OpenEnumeration.Parse(value, static unknown => new LlmReasoningLevel(unknown));
    public static LlmReasoningLevel None { get; } = new("none");
    /// <summary>
    /// The lowercased nameof gives "minimal".
    /// </summary>
    public static LlmReasoningLevel Minimal { get; } = new(nameof(Minimal).ToLowerInvariant());
    public static LlmReasoningLevel Low { get; } = new("low");
    public static LlmReasoningLevel Medium { get; } = new("medium");
    public static LlmReasoningLevel High { get; } = new("high");
    public static LlmReasoningLevel ExtraHigh { get; } = new("extra-high");
    public static LlmReasoningLevel Maximum { get; } = new("maximum");
    public static IReadOnlyList<LlmReasoningLevel> Known { get; } = [None, Minimal, Low, Medium, High, ExtraHigh, Maximum];
    public bool Equals(LlmReasoningLevel other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
}
