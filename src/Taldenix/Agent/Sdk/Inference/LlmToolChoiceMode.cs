/*
 * String-backed open enumeration of tool choice modes with four known values; a JSON converter
 * reads and writes it by its string.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmToolChoiceMode>))]
public readonly record struct LlmToolChoiceMode : IOpenEnumeration<LlmToolChoiceMode>
{
    private readonly string? value;

    private LlmToolChoiceMode(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// A default-constructed struct has a null value, so it reads as "auto" and equals Auto.
    /// </summary>
    public string Value => value ?? Auto.Value;
    /// <summary>
    /// Contains uses the ordinal Equals below, so a parsed "none" counts as known.
    /// </summary>
    public bool IsKnown => Known.Contains(this);

    /// <summary>
    /// The lambda wraps whatever string it receives in a new mode.
    /// </summary>
    public static LlmToolChoiceMode Parse(string value)
        => OpenEnumeration.Parse(value, unknown => new LlmToolChoiceMode(unknown));

    /// <summary>
    /// Compares the resolved Value by ordinal rules, so case matters: "Auto" does not equal Auto.
    /// </summary>
    public bool Equals(LlmToolChoiceMode other)
        => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;

    public static LlmToolChoiceMode Auto { get; } = new("auto");
    public static LlmToolChoiceMode None { get; } = new("none");
    public static LlmToolChoiceMode Required { get; } = new("required");
    public static LlmToolChoiceMode Specific { get; } = new("specific");

    public static IReadOnlyList<LlmToolChoiceMode> Known { get; } = [Auto, None, Required, Specific];
}
