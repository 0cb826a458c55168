using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Updates;

/// <summary>
/// Enum serializer binding the manifest's camelCase vocabulary, so a catalogue
/// doc written against the wire names round-trips without per-call naming
/// policies (write side already uses <see cref="JsonNamingPolicy.CamelCase"/>;
/// the converter makes the read side identical).
/// </summary>
internal sealed class CamelCaseEnumConverter<T> : JsonStringEnumConverter<T>
    where T : struct, System.Enum
{
    /// <summary>
    /// With integer values disallowed, a numeric enum value in the document fails to deserialize
    /// instead of binding to an undeclared member.
    /// </summary>
    public CamelCaseEnumConverter()
        : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
    {
    }
}
