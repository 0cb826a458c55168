#pragma warning disable CS0618

namespace Taldenix.Agent.Host.Core.Session
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;
    using Taldenix.Agent.Host.Core.Projects;
    using Taldenix.Agent.Host.Core.Session;

    internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceReference?> ToolResourceReference
        {
            get => _ToolResourceReference ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceReference?>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.ToolResourceReference));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceReference?> Create_ToolResourceReference(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.ToolResourceReference?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceReference?> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.ToolResourceReference?>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.ToolResourceReference((string)args[0], (string?)args[1], (string?)args[2], (string?)args[3], (string?)args[4], (long?)args[5]),
                    PropertyMetadataInitializer = _ => ToolResourceReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = static () => ToolResourceReferenceCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(long?) },  null),
                    SerializeHandler = ToolResourceReferenceSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Sdk.ToolResourceReference?>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ToolResourceReferencePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.Uri,
                Setter = static (obj, value) => __set_ToolResourceReference_Uri((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Uri",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("Uri", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.Name,
                Setter = static (obj, value) => __set_ToolResourceReference_Name((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("Name", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.Title,
                Setter = static (obj, value) => __set_ToolResourceReference_Title((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("Title", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.Description,
                Setter = static (obj, value) => __set_ToolResourceReference_Description((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("Description", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.MediaType,
                Setter = static (obj, value) => __set_ToolResourceReference_MediaType((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MediaType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("MediaType", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceReference),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceReference?)obj)!.Size,
                Setter = static (obj, value) => __set_ToolResourceReference_Size((global::Taldenix.Agent.Sdk.ToolResourceReference)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Size",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceReference).GetProperty("Size", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(long?), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        private void ToolResourceReferenceSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Sdk.ToolResourceReference? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Uri, value.Uri);
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Title, value.Title);
            writer.WriteString(PropName_Description, value.Description);
            writer.WriteString(PropName_MediaType, value.MediaType);
            writer.WritePropertyName(PropName_Size);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Size, ((global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)this.NullableInt64));
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ToolResourceReferenceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Uri",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Description",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "MediaType",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Size",
                ParameterType = typeof(long?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceText?> ToolResourceText
        {
            get => _ToolResourceText ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceText?>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.ToolResourceText));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceText?> Create_ToolResourceText(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.ToolResourceText?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolResourceText?> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.ToolResourceText?>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.ToolResourceText((string)args[0]),
                    PropertyMetadataInitializer = _ => ToolResourceTextPropInit(options),
                    ConstructorParameterMetadataInitializer = static () => ToolResourceTextCtorParamInit(),
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceText).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, new global::System.Type[] { typeof(string) },  null),
                    SerializeHandler = ToolResourceTextSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Sdk.ToolResourceText?>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ToolResourceTextPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Sdk.ToolResourceText),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Sdk.ToolResourceText?)obj)!.Text,
                Setter = static (obj, value) => __set_ToolResourceText_Text((global::Taldenix.Agent.Sdk.ToolResourceText)obj!, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ToolResourceText).GetProperty("Text", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance,  null, typeof(string), global::System.Array.Empty<global::System.Type>(),  null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        private void ToolResourceTextSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Sdk.ToolResourceText? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Text, value.Text);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ToolResourceTextCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Text",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolTextContent?> ToolTextContent
        {
            get => _ToolTextContent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.ToolTextContent?>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.ToolTextContent));
        }
    }
}
#pragma warning restore CS0618
