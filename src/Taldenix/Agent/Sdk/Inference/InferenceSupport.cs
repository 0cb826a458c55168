using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk.Inference;

/// <summary>Open vocabulary for whether a provider or platform capability is supported.</summary>
[JsonConverter(typeof(OpenEnumJsonConverter<InferenceSupport>))]
public readonly record struct InferenceSupport : IOpenEnumeration<InferenceSupport>, IEquatable<InferenceSupport>
{
    /// <summary>
    /// Null only in default(InferenceSupport), which never runs the constructor; Value then reads
    /// as "unknown", so a default instance equals Unknown and hashes the same.
    /// </summary>
    private readonly string value;

    /// <summary>
    /// Private so instances come only from the named values or Parse, which keeps unrecognised wire
    /// strings instead of failing.
    /// </summary>
    private InferenceSupport(string value)
    {
        // Stored as given; Equals and GetHashCode compare Value ordinally, so "Supported" and
        // "supported" stay distinct.
        this.value = value;
    }

    /// <summary>Wire value; defaults to "unknown".</summary>
    public string Value => value ?? "unknown";

    /// <summary>Whether the value is one of the known values.</summary>
    public bool IsKnown => Known.Contains(this);

    /// <summary>Parses a wire value, keeping unknown values.</summary>
    public static InferenceSupport Parse(string value) =>
        OpenEnumeration.Parse<InferenceSupport>(value, unknown => new InferenceSupport(unknown));

    /// <inheritdoc />
    public bool Equals(InferenceSupport other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);

    /// <inheritdoc />
    public override string ToString() => Value;

    /// <summary>Support is not known.</summary>
    public static InferenceSupport Unknown { get; } = new("unknown");
    /// <summary>Producer is known supported.</summary>
    public static InferenceSupport Supported { get; } = new("supported");
    /// <summary>Producer is known unsupported.</summary>
    public static InferenceSupport Unsupported { get; } = new("unsupported");
    /// <summary>Known values.</summary>
    public static IReadOnlyList<InferenceSupport> Known { get; } = [Unknown, Supported, Unsupported];
}
