using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Provider-reported support state for a capability family carried as an
/// op-enum rather than a boolean. Surface lives on
/// <see cref="LlmProviderCapabilities.PromptCaching"/> and may be reused for other capability families
/// once the provider catalog grows additional op-enum sub-objects.
/// </summary>
/// <remarks>
/// Open enum; unknown
/// values MUST be preserved verbatim. Known values:
/// <c>supported</c>, <c>unsupported</c>, <c>unknown</c>.
/// </remarks>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmOperationSupport>))]
public readonly record struct LlmOperationSupport : IOpenEnumeration<LlmOperationSupport>
{
    /// <summary>
    /// Set only through the private constructor. Recognised values are reused through the static
    /// instances below, and unrecognised ones are kept verbatim by Parse.
    /// </summary>
    private readonly string? value;

    private LlmOperationSupport(string value) => this.value = value;

    public static LlmOperationSupport Supported { get; } = new("supported");
    public static LlmOperationSupport Unsupported { get; } = new("unsupported");
    public static LlmOperationSupport Unknown { get; } = new("unknown");

    /// <summary>
    /// The membership list that IsKnown checks. A new recognised value must be added here as well
    /// as declared above, or it will report IsKnown as false.
    /// </summary>
    public static IReadOnlyList<LlmOperationSupport> Known { get; } = [Supported, Unsupported, Unknown];

    public string Value => value ?? "unknown";

    public bool IsKnown => Known.Contains(this);

    public static LlmOperationSupport Parse(string value) => OpenEnumeration.Parse(value, static unknown => new LlmOperationSupport(unknown));

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Supported" and "supported" are different
    /// values. Only the exact lowercase text matches a Known entry.
    /// </summary>
    public bool Equals(LlmOperationSupport other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
