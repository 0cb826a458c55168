/*
 * Keeps live provider authorization out of JSON: reading and writing accept only null, yielding or
 * emitting null, and throw NotSupportedException for any real value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Common.LLM;

internal sealed class ProviderAuthorizationJsonConverter :
	JsonConverter<IProviderAuthorization>
{
	/// <summary>
	/// Makes the serializer route null tokens and null values through Read and Write, so this
	/// converter handles null itself.
	/// </summary>
	public override bool HandleNull => true;

	public override IProviderAuthorization? Read(ref Utf8JsonReader reader,
		Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType != JsonTokenType.Null) throw new NotSupportedException(
			"Live provider authorization cannot be deserialized.");
		return null;
	}

	public override void Write(Utf8JsonWriter writer,
		IProviderAuthorization? value, JsonSerializerOptions options)
	{
		if (value is not null) throw new NotSupportedException(
			"Live provider authorization cannot be serialized.");
		writer.WriteNullValue();
	}
}
