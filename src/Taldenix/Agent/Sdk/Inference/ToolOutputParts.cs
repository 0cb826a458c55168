/*
 * Reads and writes polymorphic JSON objects chosen by a string tag while keeping objects whose tag
 * is not known. On read, each object's tag is checked against a set of known tags. A known tag is
 * deserialized through the options. Any other tag, including a missing or non-string one read as
 * the empty string, becomes an unrecognized record holding the raw element. On write, that stored
 * element is emitted unchanged, so unknown data goes back out as it arrived. OpenPolymorphism
 * builds its tag set from the base type's attributes and serves both generic converters; the
 * tool-output converter repeats the same steps with a fixed tag set.
 */
namespace Taldenix.Agent.Sdk.Inference;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Opaque unknown mixed model-facing tool-output part. Its JSON object is
/// retained as model-facing text while its wire shape remains visible.
/// </summary>
public sealed record LlmToolOutputUnrecognized(
	string Type,
	JsonElement Content) : LlmToolOutputPart, IUnrecognizedJson<LlmToolOutputUnrecognized>
{
	/// <inheritdoc />
	public static LlmToolOutputUnrecognized Create(string type, JsonElement content)
	{
		// Keeps the element exactly as given; the writers emit it back verbatim, tag included.
		return new LlmToolOutputUnrecognized(type, content);
	}
}

/// <summary>
/// Model-visible polymorphic writer and strict unknown preservation reader for
/// <see cref="TBase" />. It buffers the enclosing document, so it suits bounded provider data.
/// </summary>
/// <typeparam name="TBase">Polymorphic base type.</typeparam>
/// <typeparam name="TUnrecognized">Immediate unrecognized derived type.</typeparam>
public sealed class OpenPolymorphicConverter<TBase, TUnrecognized>
	: JsonConverter<TBase>, IOpenPolymorphicConverter
	where TBase : class
	where TUnrecognized : TBase, IUnrecognizedJson<TUnrecognized>
{
	/// <inheritdoc />
	public Type Base => typeof(TBase);

	/// <inheritdoc />
	public Type Unrecognized => typeof(TUnrecognized);

	/// <inheritdoc />
	public override TBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// ParseValue buffers the whole value and leaves the reader on its last token, where a
		// converter must leave it.
		return OpenPolymorphism<TBase, TUnrecognized>.Read(
			JsonElement.ParseValue(ref reader),
			options);
	}

	/// <inheritdoc />
	public override void Write(Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
	{
		OpenPolymorphism<TBase, TUnrecognized>.Write(writer, value, options);
	}
}

/// <summary>
/// Strict list-level polymorphic converter with recursive in-order unknown
/// preservation. It buffers the enclosing array, so it suits bounded provider data.
/// </summary>
/// <typeparam name="TBase">Polymorphic base type.</typeparam>
/// <typeparam name="TUnrecognized">Immediate unrecognized derived type.</typeparam>
public sealed class OpenPolymorphicListConverter<TBase, TUnrecognized>
	: JsonConverter<IReadOnlyList<TBase>>, IOpenPolymorphicConverter
	where TBase : class
	where TUnrecognized : TBase, IUnrecognizedJson<TUnrecognized>
{
	/// <inheritdoc />
	public Type Base => typeof(TBase);

	/// <inheritdoc />
	public Type Unrecognized => typeof(TUnrecognized);

	/// <inheritdoc />
	public override IReadOnlyList<TBase> Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		// Rejects anything but an array before any element is read.
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException(
				$"A list of {typeof(TBase).Name} must be a JSON array, not {reader.TokenType}.");
		}

		var values = new List<TBase>();
		// Each Read moves to the next element's first token and ParseValue consumes that element,
		// so the loop ends with the reader on EndArray. A null or scalar element throws, since
		// OpenPolymorphism.Read accepts only objects.
		while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
		{
			values.Add(OpenPolymorphism<TBase, TUnrecognized>.Read(
				JsonElement.ParseValue(ref reader),
				options));
		}

		return values;
	}

	/// <inheritdoc />
	public override void Write(
		Utf8JsonWriter writer,
		IReadOnlyList<TBase> value,
		JsonSerializerOptions options)
	{
		ArgumentNullException.ThrowIfNull(writer);
		ArgumentNullException.ThrowIfNull(value);
		writer.WriteStartArray();
		foreach (var item in value)
		{
			// Each item gets the same split as in the single-value converter, so list order and
			// unknown items are kept.
			OpenPolymorphism<TBase, TUnrecognized>.Write(writer, item, options);
		}
		writer.WriteEndArray();
	}
}

/// <summary>
/// Shared read and write logic; its static fields are computed once for each closed pair of type
/// arguments.
/// </summary>
internal static class OpenPolymorphism<TBase, TUnrecognized>
	where TBase : class
	where TUnrecognized : TBase, IUnrecognizedJson<TUnrecognized>
{
	private static readonly string Discriminator;
	/// <summary>
	/// Ordinal set of the string tags declared by JsonDerivedType on the base type; OfType drops
	/// non-string tags, so they can never match a read tag.
	/// </summary>
	private static readonly HashSet<string> Known;

	static OpenPolymorphism()
	{
		var attribute = typeof(TBase).GetCustomAttribute<JsonPolymorphicAttribute>();
		var discriminator = attribute?.TypeDiscriminatorPropertyName;
		// A base type without JsonPolymorphic, or without a property name on it, fails here; the
		// exception surfaces wrapped in a TypeInitializationException on first use.
		if (discriminator is null)
		{
			throw new InvalidOperationException(
				typeof(TBase).Name + " is not polymorphic.");
		}

		Discriminator = discriminator;
		Known = typeof(TBase)
			.GetCustomAttributes<JsonDerivedTypeAttribute>()
			.Select(static attribute => attribute.TypeDiscriminator)
			.OfType<string>()
			.ToHashSet(StringComparer.Ordinal);
	}

	public static TBase Read(JsonElement element, JsonSerializerOptions options)
	{
		if (element.ValueKind != JsonValueKind.Object)
		{
			throw new JsonException(
				$"A {typeof(TBase).Name} must be a JSON object, not {element.ValueKind}.");
		}

		// A missing or non-string discriminator is kept as unrecognized, like an unknown tag.
		var type = element.TryGetProperty(Discriminator, out var tag)
			&& tag.ValueKind == JsonValueKind.String
			? tag.GetString()!
			: string.Empty;
		// Tags compare case-sensitively, so a tag that differs from a declared one only in case is
		// kept as unrecognized.
		return Known.Contains(type)
			? element.Deserialize<TBase>(options)
				?? throw new JsonException($"A {typeof(TBase).Name} cannot be null.")
			: TUnrecognized.Create(type, element);
	}

	public static void Write(
		Utf8JsonWriter writer,
		TBase value,
		JsonSerializerOptions options)
	{
		ArgumentNullException.ThrowIfNull(writer);
		ArgumentNullException.ThrowIfNull(value);
		// Unrecognized values are written from their captured element rather than re-serialized,
		// so fields with no model here survive the round trip.
		if (value is TUnrecognized unrecognized)
		{
			unrecognized.Content.WriteTo(writer);
		}
		else
		{
			JsonSerializer.Serialize(writer, value, options);
		}
	}
}

/// <summary>
/// Reads a named string property from a raw element, returning the empty string when the element is
/// not an object, lacks the property, or holds a non-string there.
/// </summary>
internal static class UnrecognizedJson
{
	public static string Text(JsonElement content, string name)
	{
		return content.ValueKind == JsonValueKind.Object
			&& content.TryGetProperty(name, out var value)
			&& value.ValueKind == JsonValueKind.String
			? value.GetString()!
			: string.Empty;
	}
}

/// <summary>
/// Strict writer for <see cref="LlmToolOutput.Parts" /> that preserves each unrecognized
/// model-visible type's full JSON object in order. It buffers the enclosing array,
/// so it suits bounded tool-output transports.
/// </summary>
public sealed class OpenToolOutputPartsConverter
	: JsonConverter<IReadOnlyList<LlmToolOutputPart>>, IOpenPolymorphicConverter
{
	/// <summary>
	/// A fixed tag name and known-tag set take the place of the attribute lookup that
	/// OpenPolymorphism performs.
	/// </summary>
	private const string Discriminator = "type";

	/// <summary>
	/// Only these three tags are deserialized; any other tag becomes LlmToolOutputUnrecognized,
	/// even if a matching part type exists.
	/// </summary>
	private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
	{
		"text",
		"binary",
		"resource"
	};

	/// <inheritdoc />
	public Type Base => typeof(LlmToolOutputPart);

	/// <inheritdoc />
	public Type Unrecognized => typeof(LlmToolOutputUnrecognized);

	/// <inheritdoc />
	public override IReadOnlyList<LlmToolOutputPart> Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options)
	{
		if (reader.TokenType != JsonTokenType.StartArray)
		{
			throw new JsonException(
				$"Tool output parts must be a JSON array, not {reader.TokenType}.");
		}

		var parts = new List<LlmToolOutputPart>();
		while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
		{
			var element = JsonElement.ParseValue(ref reader);
			// Only objects can carry a tag, so null and scalar elements are rejected.
			if (element.ValueKind != JsonValueKind.Object)
			{
				throw new JsonException(
					$"A tool output part must be a JSON object, not {element.ValueKind}.");
			}

			// Example: {"type":"audio","data":"x"} gives tag audio, which is not in the set, so
			// the whole object is stored; {"type":3} gives the empty tag.
			var type = element.TryGetProperty(Discriminator, out var discriminator)
				&& discriminator.ValueKind == JsonValueKind.String
				? discriminator.GetString()!
				: string.Empty;
			parts.Add(KnownTypes.Contains(type)
				? element.Deserialize<LlmToolOutputPart>(options)
					?? throw new JsonException("A tool output part cannot be null.")
				: new LlmToolOutputUnrecognized(type, element));
		}

		return parts;
	}

	/// <inheritdoc />
	public override void Write(
		Utf8JsonWriter writer,
		IReadOnlyList<LlmToolOutputPart> value,
		JsonSerializerOptions options)
	{
		ArgumentNullException.ThrowIfNull(writer);
		ArgumentNullException.ThrowIfNull(value);
		writer.WriteStartArray();
		foreach (var part in value)
		{
			// The stored element is written back whole, so an unknown part keeps its position and
			// every field.
			if (part is LlmToolOutputUnrecognized unrecognized)
			{
				unrecognized.Content.WriteTo(writer);
			}
			else
			{
				JsonSerializer.Serialize(writer, part, options);
			}
		}

		writer.WriteEndArray();
	}
}
