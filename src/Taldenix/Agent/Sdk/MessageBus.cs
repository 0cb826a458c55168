using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Sdk;

/// <summary>Serializes enum values in lowercase <c>kebab-case</c>.</summary>
/// <typeparam name="TEnum">The serialized enum type.</typeparam>
public sealed class KebabCaseEnumConverter<TEnum> : JsonStringEnumConverter<TEnum> where TEnum : struct, System.Enum
{
    /// <summary>
    /// Uses lowercase kebab-case names and rejects integer values, so a payload that gives an enum
    /// as a number fails to deserialize instead of mapping to a member.
    /// </summary>
    public KebabCaseEnumConverter()
        : base(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: false)
    { }
}

/// <summary>A typed message delivered on the bus.</summary>
/// <param name="Payload">The raw JSON payload.</param>
public sealed record BusMessage(string Topic, string Publisher, JsonElement Payload, bool Retained, DateTimeOffset Published);

/// <summary>Thrown for publishes or subscriptions on topics absent from the manifest allow-list.</summary>
public sealed class UndeclaredTopicException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing handlers for that type also catch
    /// allow-list rejections.
    /// </summary>
    public UndeclaredTopicException(string message)
        : base(message) { }
}

/// <summary>The payload does not match the declared topic type.</summary>
public sealed class BusPayloadException : ArgumentException
{
    /// <summary>
    /// Derives from ArgumentException, so paramName should name the argument that held the
    /// mismatched payload.
    /// </summary>
    public BusPayloadException(string message, string paramName)
        : base(message, paramName) { }
}
