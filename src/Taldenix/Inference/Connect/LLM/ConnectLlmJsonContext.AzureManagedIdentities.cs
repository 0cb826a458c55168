/*
 * Supplies System.Text.Json metadata for three identity-selection shapes nested in
 * LlmAzureIdentitySelection: a system-assigned kind with no members, a user-assigned kind built
 * from one managed-identity id, and a workload kind built from three strings. Each Create_ method
 * first checks whether the options carry a runtime converter for the type. Only when they don't
 * does it describe construction and members in a JsonObjectInfoValues and pass that to
 * JsonMetadataServices.CreateObjectInfo. The serializer calls the PropInit and CtorParamInit
 * helpers later through delegates. The public properties cache the info that Options.GetTypeInfo
 * resolves.
 */
#nullable disable annotations
#pragma warning disable 1591
#pragma warning disable 612
#pragma warning disable SA1629

namespace Taldenix.Inference.Connect.LLM
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Linq;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Taldenix.Inference.Connect.LLM.Internal;
    using global::Taldenix.Inference.Connect.LLM;
    using global::Taldenix.Inference.Common.LLM;

    partial class ConnectLlmJsonContext
    {
        /// <summary>
        /// Null until the UserAssignedManagedIdentity property is first read. After that it holds
        /// whatever Options.GetTypeInfo returned, so later reads skip the lookup.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> _UserAssignedManagedIdentity;
        /// <summary>
        /// Lazy cache behind the WorkloadIdentity property, filled on first read in the same way as
        /// the field above.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> _WorkloadIdentity;

        /// <summary>
        /// UnsafeAccessor binds this extern method to the type's set_Id accessor. The Setter
        /// delegate below can therefore assign Id even when that setter is not public. The runtime
        /// provides the body.
        /// </summary>
        [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Id")]
        static extern void __set_UserAssignedManagedIdentity_Id(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity obj, global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId value);

        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity> Create_SystemAssignedManagedIdentity(JsonSerializerOptions options)
        {
            // When the options already hold a converter for this type, that converter's info is
            // used unchanged and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity>
                {
                    // The parameterless constructor is the only creation path, so deserializing
                    // always yields a fresh instance with nothing bound from the JSON.
                    ObjectCreator = static () => new global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SystemAssignedManagedIdentityPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // CreateObjectInfo combines the options with the description above. The two
                // settings that follow apply only to this freshly built info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                // Skip makes any JSON property in the input be ignored rather than rejected. Since
                // this type declares no properties, every incoming member falls under this rule.
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip;
            }

            // This is assigned on both branches, so info taken from a custom converter also
            // reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns an empty array, so the type contributes no members of its own when written or
        /// read.
        /// </summary>
        private static JsonPropertyInfo[] SystemAssignedManagedIdentityPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = global::System.Array.Empty<JsonPropertyInfo>();

            return properties;
        }

        /// <summary>
        /// Gets metadata for the <see cref="global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity" /> type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> UserAssignedManagedIdentity => _UserAssignedManagedIdentity ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity));

        /// <summary>
        /// Same flow as the system-assigned case, except that construction needs the id. The
        /// instance is therefore created only after the JSON value for Id has been read.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> Create_UserAssignedManagedIdentity(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>
                {
                    // With no parameterless creator, the serializer must collect constructor
                    // arguments before it can build the object.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity((global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId)args[0]),
                    PropertyMetadataInitializer = _ => UserAssignedManagedIdentityPropInit(options),
                    ConstructorParameterMetadataInitializer = UserAssignedManagedIdentityCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[]{typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] UserAssignedManagedIdentityPropInit(JsonSerializerOptions options)
        {
            // Holds exactly one entry, for Id, which is the only member this type maps.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity),
                Converter = null,
                Getter = static (obj) => ((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity)obj).Id,
                Setter = static (obj, value) => __set_UserAssignedManagedIdentity_Id((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity)obj, value),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds info0 to the options. The flags set next override its
            // defaults.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // A JSON object without Id fails to deserialize instead of producing an instance with
            // a default id.
            properties[0].IsRequired = true;
            // Declaring Id non-nullable for both reading and writing lets the serializer reject
            // null when the options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Called by the serializer to learn the constructor's parameters. The name "Id" matches
        /// the property, which is how the JSON value reaches args[0].
        /// </summary>
        private static JsonParameterInfoValues[] UserAssignedManagedIdentityCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // HasDefaultValue false, together with the required flag on the property, leaves
                // no fallback when Id is absent.
                Name = "Id",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// Gets metadata for the <see cref="global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity" /> type.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> WorkloadIdentity => _WorkloadIdentity ??= (JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity));

        /// <summary>
        /// Mirrors the user-assigned path with a three-string constructor. Its members and
        /// parameters come from WorkloadIdentityPropInit and WorkloadIdentityCtorParamInit.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> Create_WorkloadIdentity(JsonSerializerOptions options)
        {
            // A runtime converter for WorkloadIdentity, if present, replaces everything built in
            // this block.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>(options, out JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> objectInfo = new JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2]),
                    PropertyMetadataInitializer = _ => WorkloadIdentityPropInit(options),
                    ConstructorParameterMetadataInitializer = WorkloadIdentityCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[]{typeof(global::System.String), typeof(global::System.String), typeof(global::System.String)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                // Builds the object info from the options and the description above. The two
                // settings after it change only this new info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
                // Unknown JSON members are skipped here as well, so extra fields next to the three
                // strings are silently ignored.
                jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip;
            }

            // Stamped on both branches, as in the other two Create_ methods, so every returned
            // info points back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
