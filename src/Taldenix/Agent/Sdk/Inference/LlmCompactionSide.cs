/*
 * Open enumeration of compaction sides: Host and Provider are the known values, and Parse builds a
 * new value for any other string so unrecognized names are kept rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

[JsonConverter(typeof(OpenEnumJsonConverter<LlmCompactionSide>))]
public readonly record struct LlmCompactionSide : IOpenEnumeration<LlmCompactionSide>
{
    private readonly string? value;

    private LlmCompactionSide(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// A default struct has a null field, so it reads as "host" and equals Host.
    /// </summary>
    public string Value => value ?? "host";

    public bool IsKnown => Known.Contains(this);

    public static LlmCompactionSide Parse(string value) =>
        OpenEnumeration.Parse(value, unknown => new LlmCompactionSide(unknown));

    /// <summary>
    /// Compares Value ordinally, so default equals Host and "Host" is a distinct unknown value.
    /// </summary>
    public bool Equals(LlmCompactionSide other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    public override string ToString() => Value;

    public static LlmCompactionSide Host { get; } = new("host");

    public static LlmCompactionSide Provider { get; } = new("provider");

    public static IReadOnlyList<LlmCompactionSide> Known { get; } = [Host, Provider];
}
