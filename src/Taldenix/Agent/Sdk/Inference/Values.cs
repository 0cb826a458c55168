namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>Ownership of the reference-agent loop for the current wire.</summary>
[JsonConverter(typeof(OpenEnumJsonConverter<LlmAgentOwnership>))]
public readonly record struct LlmAgentOwnership : IOpenEnumeration<LlmAgentOwnership>
{
    /// <summary>
    /// This is null only in the default struct value, which then reads as None.
    /// </summary>
    private readonly string? value;

    private LlmAgentOwnership(string value)
    {
        this.value = value;
    }

    /// <summary>Wire value. An absent value means no host-owned loop.</summary>
    public string Value => value ?? None.Value;

    /// <summary>Whether this value is part of the established enum.</summary>
    public bool IsKnown => Known.Contains(this);

    /// <summary>Host supplies the loop; settlement implements required tools.</summary>
    public static LlmAgentOwnership None { get; } = new("none");

    /// <summary>Host supplies the reference loop over an established protocol.</summary>
    public static LlmAgentOwnership Host { get; } = new("host");

    /// <summary>The protocol's own agent owns its loop.</summary>
    public static LlmAgentOwnership Provider { get; } = new("provider");

    /// <summary>The closed enum values for Taldenix.Agent.Sdk.Inference.LlmAgentOwnership.</summary>
    public static IReadOnlyList<LlmAgentOwnership> Known { get; } =
    [
        None,
        Host,
        Provider
    ];

    /// <summary>Parses a value, preserving unrecognized wire values rather than collapsing them.</summary>
    /// <param name="value">The value to parse.</param>
    public static LlmAgentOwnership Parse(string value)
    {
        // Unknown strings become new values instead of failing, so a newer provider value is kept
        // as it stands.
        return OpenEnumeration.Parse(
            value,
            (string unknown) => new LlmAgentOwnership(unknown));
    }

    /// <summary>Compares wire values ordinally.</summary>
    /// <param name="other">The value to compare with.</param>
    public bool Equals(LlmAgentOwnership other)
    {
        // Equality goes through Value, so default(LlmAgentOwnership) equals None.
        return string.Equals(Value, other.Value, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        // The hash matches the ordinal equality, so values can be used as dictionary and set keys.
        return StringComparer.Ordinal.GetHashCode(Value);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Value;
    }
}
