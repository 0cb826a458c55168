/*
 * Open enumeration of context-measurement sources: Unknown, Estimated and Mixed are the known
 * values, and Parse wraps any other string in a new value instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmContextMeasurementSource>))]
public readonly record struct LlmContextMeasurementSource : IOpenEnumeration<LlmContextMeasurementSource>
{
    private readonly string? value;

    private LlmContextMeasurementSource(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// A default struct has a null field, so it reads as "unknown" and equals Unknown.
    /// </summary>
    public string Value => value ?? "unknown";

    public bool IsKnown => Known.Contains(this);

    public static LlmContextMeasurementSource Parse(string value) =>
        OpenEnumeration.Parse(value, unknown => new LlmContextMeasurementSource(unknown));

    /// <summary>
    /// Equality and hashing both use ordinal Value, keeping them consistent; IsKnown depends on
    /// this through Known.Contains, and "Mixed" with different casing counts as unknown.
    /// </summary>
    public bool Equals(LlmContextMeasurementSource other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;

    public static LlmContextMeasurementSource Unknown { get; } = new("unknown");

    public static LlmContextMeasurementSource Estimated { get; } = new("estimated");

    public static LlmContextMeasurementSource Mixed { get; } = new("mixed");

    public static IReadOnlyList<LlmContextMeasurementSource> Known { get; } = [Unknown, Estimated, Mixed];
}
