using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Agent.Host.AgenticTools.Common;

/// <summary>
/// Deterministic JSON hashing: objects in ordinal property order, arrays in order, no
/// insignificant whitespace.
/// </summary>
public static class CanonicalJson
{
	/// <summary>Hashes a value as documented in the type.</summary>
	public static string Sha256(JsonElement value)
		=> Sha256(value, _ => true);

	/// <summary>
	/// Hashes a value, keeping only the top-level properties the predicate accepts.
	/// Nested values are kept whole.
	/// </summary>
	internal static string Sha256(JsonElement value, Func<string, bool> keepTopLevel)
	{
		var buffer = new ArrayBufferWriter<byte>();
		using (var writer = new Utf8JsonWriter(buffer))
		{
			Write(writer, value, keepTopLevel);
		}

		// Lowercase hex keeps the hash string stable for comparisons and cursor keys.
		return Convert.ToHexStringLower(SHA256.HashData(buffer.WrittenSpan));
	}

	/// <summary>Writes one value canonically; the predicate applies to the top-level object only.</summary>
	private static void Write(Utf8JsonWriter writer, JsonElement element, Func<string, bool> keepTopLevel)
	{
		switch (element.ValueKind)
		{
			case JsonValueKind.Object:
				writer.WriteStartObject();
				// Ordinal ordering makes the hash independent of the input's property order and
				// the current culture.
				foreach (var property in element.EnumerateObject().Where(property => keepTopLevel is null || keepTopLevel(property.Name))
					.OrderBy(property => property.Name, StringComparer.Ordinal))
				{
					writer.WritePropertyName(property.Name);
					// Passing null turns filtering off below the top level; the null check above
					// is what makes that work.
					Write(writer, property.Value, null!);
				}
				writer.WriteEndObject();
				break;
			case JsonValueKind.Array:
				writer.WriteStartArray();
				foreach (var item in element.EnumerateArray())
				{
					Write(writer, item, null!);
				}
				writer.WriteEndArray();
				break;
			default:
				// Scalars are written as they stand, so 1 and 1.0 hash differently.
				element.WriteTo(writer);
				break;
		}
	}
}
