using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Identifies whether provider request/account quota is currently available.
/// </summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmQuotaState>))]
public readonly struct LlmQuotaState : IOpenEnumeration<LlmQuotaState>
{
    /// <summary>
    /// Gets the 'unknown' state.
    /// </summary>
    /// <remarks>
    /// This state is returned when the provider does not report quota state.
    /// </remarks>
    public static LlmQuotaState Unknown { get; } = new("unknown");
    /// <summary>
    /// Gets the 'available' state.
    /// </summary>
    /// <remarks>
    /// This state is returned when the provider reports quota is available.
    /// </remarks>
    public static LlmQuotaState Available { get; } = new("available");
    /// <summary>
    /// Gets the 'exhausted' state.
    /// </summary>
    /// <remarks>
    /// This state is returned when the provider reports quota is exhausted.
    /// </remarks>
    public static LlmQuotaState Exhausted { get; } = new("exhausted");
    /// <summary>
    /// Gets the known quota states.
    /// </summary>
    /// <remarks>
    /// Includes <see cref="Unknown"/>, <see cref="Available"/>, and <see cref="Exhausted"/>.
    /// </remarks>
    public static IReadOnlyList<LlmQuotaState> Known { get; } = [Unknown, Available, Exhausted];

    /// <summary>
    /// Stays null only in a default-constructed struct; every other path goes through the private
    /// constructor.
    /// </summary>
    private readonly string? value;
    /// <summary>
    /// Private so that instances come only from the static members or from Parse, which keeps
    /// unrecognised provider strings as they are.
    /// </summary>
    private LlmQuotaState(string value) => this.value = value;

    /// <summary>
    /// Gets the quota state value reported by the provider callback.
    /// </summary>
    /// <remarks>
    /// Use this value when displaying diagnostics or making provider-specific decisions.
    /// </remarks>
    public string Value => value ?? "unknown";
    /// <summary>
    /// Gets whether this state is one of the known quota states.
    /// </summary>
    public bool IsKnown => Known.Contains(this);

    /// <summary>
    /// Parses a quota state value received from a provider callback.
    /// </summary>
    /// <param name="value">The state value reported by the provider.</param>
    /// <returns>The parsed quota state.</returns>
    /// <remarks>
    /// Known state values return the corresponding static instance; unknown values remain preserved.
    /// </remarks>
    public static LlmQuotaState Parse(string value) => OpenEnumeration.Parse(value, unknown => new LlmQuotaState(unknown));

    /// <summary>
    /// Compares through Value rather than the field, so default(LlmQuotaState), whose field is
    /// null, equals Unknown; both read as "unknown". Ordinal comparison keeps "Exhausted" distinct
    /// from "exhausted".
    /// </summary>
    public bool Equals(LlmQuotaState other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    /// <summary>
    /// Hashes the same Value that Equals compares, so equal states, including default and Unknown,
    /// always share a hash code.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
    public override string ToString() => Value;
    /// <summary>
    /// Same shape as a record's PrintMembers, writing Value and IsKnown.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Value = ");
        builder.Append((object?)Value);
        builder.Append(", IsKnown = ");
        builder.Append(IsKnown.ToString());
        return true;
    }

    /// <summary>
    /// Defined through == so the two operators cannot disagree.
    /// </summary>
    public static bool operator !=(LlmQuotaState left, LlmQuotaState right) => !(left == right);
    public static bool operator ==(LlmQuotaState left, LlmQuotaState right) => left.Equals(right);
    /// <summary>
    /// A boxed value of another type, or null, is never equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is LlmQuotaState value && Equals(value);
}
