using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Provider-reported enforcement mode for a configured output-token cap.
/// Surface lives
/// on <see cref="LlmProviderCapabilities.OutputLimit"/> as a
/// provider-reported capability. Engine
/// pre-run rejection of invalid caps uses this signal as the advisory
/// probe; providers are free to reject opaquely regardless.
/// </summary>
/// <remarks>
/// Open enum borrowed inline (no separate datamodel-side closed
/// enum today). Values are preserved verbatim;
/// unrecognised strings (e.g. a future <c>caller-managed</c>) round-trip
/// upstream untouched and report <see cref="IsKnown"/> as
/// <see langword="false"/>. The engine resolver
/// does NOT trust unrecognised advertisements as authoritative — it falls
/// through to <see cref="Unknown"/> semantics (advisory-skip).
/// </remarks>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmOutputLimitEnforcement>))]
public readonly record struct LlmOutputLimitEnforcement : IOpenEnumeration<LlmOutputLimitEnforcement>
{
    private readonly string? value;

    private LlmOutputLimitEnforcement(string value) => this.value = value;

    public static LlmOutputLimitEnforcement Unknown { get; } = new("unknown");
    public static LlmOutputLimitEnforcement Unsupported { get; } = new("unsupported");
    public static LlmOutputLimitEnforcement ProviderEnforced { get; } = new("provider-enforced");
    public static LlmOutputLimitEnforcement EngineEnforced { get; } = new("engine-enforced");

    public static IReadOnlyList<LlmOutputLimitEnforcement> Known { get; } =
    [
        Unknown,
        Unsupported,
        ProviderEnforced,
        EngineEnforced,
    ];

    /// <summary>
    /// A default(LlmOutputLimitEnforcement) has a null field and reads as "unknown". It equals
    /// Unknown and gets the same advisory-skip treatment as an explicit "unknown".
    /// </summary>
    public string Value => value ?? "unknown";

    /// <summary>
    /// False for any advertisement outside the four listed values, for example "caller-managed".
    /// Such values are still serialized back unchanged through Value.
    /// </summary>
    public bool IsKnown => Known.Contains(this);

    /// <summary>
    /// Unrecognised strings get a new instance holding the exact text, and recognised ones resolve
    /// to the matching static instance. Either way, equality depends only on the ordinal string.
    /// </summary>
    public static LlmOutputLimitEnforcement Parse(string value) => OpenEnumeration.Parse(value, static unknown => new LlmOutputLimitEnforcement(unknown));

    public bool Equals(LlmOutputLimitEnforcement other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <summary>
    /// Must hash the same ordinal Value that Equals compares, or instances that are equal would
    /// land in different hash buckets in sets and dictionaries.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
