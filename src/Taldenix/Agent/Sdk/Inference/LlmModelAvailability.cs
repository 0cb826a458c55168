/*
 * Represents provider-reported model availability as an open enum: three named instances carry
 * fixed strings, and Parse hands its factory to the shared OpenEnumeration helper so other strings
 * become new instances. Equality, hashing and IsKnown all go through Value, so a default struct
 * behaves exactly like Unknown.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>
/// Provider-reported availability of a catalog model candidate. Surface
/// lives on <see cref="LlmModelCandidate.Availability"/>.
/// </summary>
/// <remarks>
/// Open enum;
/// unknown values preserved verbatim.
/// Inherits <c>Available</c> / <c>Unavailable</c> from upstream baseline.
/// </remarks>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmModelAvailability>))]
public readonly record struct LlmModelAvailability : IOpenEnumeration<LlmModelAvailability>
{
    private readonly string? value;

    private LlmModelAvailability(string value) => this.value = value;

    public static LlmModelAvailability Unknown { get; } = new("unknown");
    public static LlmModelAvailability Available { get; } = new("available");
    public static LlmModelAvailability Unavailable { get; } = new("unavailable");

    public static IReadOnlyList<LlmModelAvailability> Known { get; } =
    [
        Unknown,
        Available,
        Unavailable,
    ];

    /// <summary>
    /// A default-constructed struct has a null field, so it reads as "unknown" here.
    /// </summary>
    public string Value => value ?? "unknown";

    /// <summary>
    /// Matches by ordinal Value, so "Available" with a capital letter is not known.
    /// </summary>
    public bool IsKnown => Known.Contains(this);

    public static LlmModelAvailability Parse(string value) =>
        OpenEnumeration.Parse(value, static unknown => new LlmModelAvailability(unknown));

    /// <summary>
    /// Compares Value rather than the field, so default(LlmModelAvailability) equals Unknown;
    /// GetHashCode follows the same rule.
    /// </summary>
    public bool Equals(LlmModelAvailability other) =>
        string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;
}
