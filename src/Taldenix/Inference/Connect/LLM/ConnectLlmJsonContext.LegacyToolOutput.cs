/*
 * Supplies System.Text.Json metadata for two types, LegacyContextToolResult and LegacyToolOutput,
 * as part of a serializer context. For LegacyContextToolResult it describes two required,
 * non-nullable properties whose setters are reached through accessor methods bound by name, and
 * lists matching constructor parameters. For LegacyToolOutput it exposes a lazily cached type info
 * and builds that info from a parameterless constructor, unless the options supply a custom
 * converter. Either way, the result is tied back to this context as its resolver.
 */
using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM
{
	internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
	{
		/// <summary>
		/// Cache for the LegacyToolOutput property; it stays null until that property is first read
		/// and then holds the info the options returned.
		/// </summary>
		private JsonTypeInfo<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput>? _LegacyToolOutput;

		/// <summary>
		/// Binds to the property's set_ToolCallId method by name, so the setter lambda can assign
		/// the value even when that setter is not publicly callable.
		/// </summary>
		[UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_ToolCallId")]
		private static extern void __set_LegacyContextToolResult_ToolCallId(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult obj, string? value);

		[UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Output")]
		private static extern void __set_LegacyContextToolResult_Output(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult obj, Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput? value);

		/// <summary>
		/// Builds the two property descriptors in a fixed order, ToolCallId at index 0 and Output
		/// at index 1, each read through a cast getter and written through the bound setter.
		/// </summary>
		private static JsonPropertyInfo[] LegacyContextToolResultPropInit(JsonSerializerOptions options)
		{
			var properties = new JsonPropertyInfo[2];

			var info0 = new JsonPropertyInfoValues<string>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult),
				Converter = null,
				Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult)obj).ToolCallId,
				Setter = static (obj, value) => __set_LegacyContextToolResult_ToolCallId((global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult)obj, value!),
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "ToolCallId",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult).GetProperty("ToolCallId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
			};
			// After creation the property is marked required, so deserializing JSON without
			// ToolCallId fails; the two nullability flags mark it as non-null for reads and
			// writes.
			properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
			properties[0].IsRequired = true;
			properties[0].IsGetNullable = false;
			properties[0].IsSetNullable = false;

			var info1 = new JsonPropertyInfoValues<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput>
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult),
				Converter = null,
				Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult)obj).Output,
				Setter = static (obj, value) => __set_LegacyContextToolResult_Output((global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult)obj, value!),
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = null,
				PropertyName = "Output",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyContextToolResult).GetProperty("Output", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput), global::System.Array.Empty<global::System.Type>(), null),
			};
			// Output gets the same treatment as ToolCallId: it is required in incoming JSON and
			// flagged as non-null in both directions.
			properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
			properties[1].IsRequired = true;
			properties[1].IsGetNullable = false;
			properties[1].IsSetNullable = false;

			return properties;
		}

		/// <summary>
		/// Describes a two-parameter constructor: ToolCallId at position 0 and Output at position
		/// 1. Neither has a default value and neither accepts null.
		/// </summary>
		private static JsonParameterInfoValues[] LegacyContextToolResultCtorParamInit() => new JsonParameterInfoValues[]
		{
			new()
			{
				// The parameter names equal the property names, which is how constructor arguments
				// are matched to JSON properties.
				Name = "ToolCallId",
				ParameterType = typeof(string),
				Position = 0,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false,
			},
			new()
			{
				Name = "Output",
				ParameterType = typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput),
				Position = 1,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false,
			},
		};

		/// <summary>Gets the <see cref="JsonTypeInfo{T}"/> for <see cref="LegacyToolOutput"/>.</summary>
		[UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "The generated code is guaranteed to be statically analyzable")]
		public JsonTypeInfo<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput> LegacyToolOutput => _LegacyToolOutput ??= (JsonTypeInfo<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput>)Options.GetTypeInfo(typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput))!;

		/// <summary>
		/// Creates the LegacyToolOutput type info. A custom converter found in the options takes
		/// precedence over the object metadata built here.
		/// </summary>
		private JsonTypeInfo<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput> Create_LegacyToolOutput(JsonSerializerOptions options)
		{
			// When the options carry a converter for LegacyToolOutput, the helper returns that
			// info and the object metadata below is skipped.
			if (!TryGetTypeInfoForRuntimeCustomConverter<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput>(options, out JsonTypeInfo<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput> jsonTypeInfo))
			{
				// Instances come from the parameterless constructor. LegacyToolOutputPropInit
				// supplies the property list when it is needed, and there is no
				// parameterized-constructor path or custom serialize handler.
				var objectInfo = new JsonObjectInfoValues<Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput>
				{
					ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput(),
					ObjectWithParameterizedConstructorCreator = null,
					PropertyMetadataInitializer = _ => LegacyToolOutputPropInit(options),
					ConstructorParameterMetadataInitializer = null,
					ConstructorAttributeProviderFactory = static () => typeof(Taldenix.Inference.Connect.LLM.Internal.LegacyToolOutput).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, global::System.Type.EmptyTypes),
					SerializeHandler = null,
					PolymorphismOptions = new JsonPolymorphismOptions(),
					TypeClassifierFactory = null
				};

				jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
				jsonTypeInfo.NumberHandling = null;
				// Disallow makes deserialization throw when the JSON contains a member
				// LegacyToolOutput does not map, instead of silently dropping it.
				jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
			}
			// This is set on both paths, including the converter path, so every returned info
			// records this context as its originating resolver.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}
	}
}
