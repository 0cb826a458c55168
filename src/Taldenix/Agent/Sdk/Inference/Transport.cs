namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Credential fact supplied by BYOK and absent for subscription inference.
/// </summary>
public sealed record ProviderAuthorizationHeader(string Scheme, string Value)
{
	/// <inheritdoc />
	public override string ToString()
	{
		// The scheme and value are kept out of logs and string output.
		return "ProviderAuthorizationHeader { Redacted }";
	}
}

/// <summary>
/// Writes null in place of the credential and never reads a value back into a
/// mutable descriptor or an accidental diagnostic rendering.
/// The empty interface is the gated visibility marker; this converter is the
/// redaction contract.
/// </summary>
public sealed class ProviderAuthorizationDropConverter : JsonConverter<IProviderAuthorization>
{
	/// <inheritdoc />
	public override bool HandleNull => true;

	/// <inheritdoc />
	public override IProviderAuthorization? Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		// The value is skipped whatever its shape, so input can never supply a credential and the
		// reader moves past it.
		reader.Skip();
		return null;
	}

	/// <inheritdoc />
	public override void Write(
		Utf8JsonWriter writer,
		IProviderAuthorization? value,
		JsonSerializerOptions options)
	{
		ArgumentNullException.ThrowIfNull(writer);
		// A credential is always written as null, even when one is present.
		writer.WriteNullValue();
	}
}
