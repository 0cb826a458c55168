/*
 * Describes to System.Text.Json how to read and write the Azure identity selection records
 * UserAssignedManagedIdentity and WorkloadIdentity, the polymorphic LlmAzureManagedIdentityId, and
 * its ClientId variant. Each Create_ method first lets a converter registered in the options take
 * over. Otherwise it builds object metadata whose constructor lambda, property initializer and
 * constructor-parameter initializer must agree on member names and positions, and then marks this
 * context as the originating resolver. Writing uses direct serialize handlers that emit properties
 * in a fixed order; the Id of a UserAssignedManagedIdentity is handed to the polymorphic metadata,
 * which adds a "type" discriminator. Reading demands every listed member and rejects unknown ones.
 */
#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS8764 // Nullability of return type doesn't match overridden member (possibly because of nullability attributes).
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CA1861 // Prefer 'static readonly' fields over constant array arguments if the called method is called repeatedly and is not mutating the passed array

namespace Taldenix.Agent.Host.Core.Connections
{
    using Taldenix.Inference.Connect.LLM;
    using Taldenix.Inference.Connect.SelfHost.LLM;
    using System;
    using System.Buffers;
    using System.Buffers.Text;
    using System.Collections.Concurrent;
    using System.Collections.Immutable;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Schema;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using static Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection;

    internal sealed partial class ConnectionJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        ///<inheritdoc cref="JsonSerializerContext.GetTypeInfo(Type)"/>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> Create_UserAssignedManagedIdentity(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a converter for UserAssignedManagedIdentity, the type info
            // returned here wraps that converter and all the metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> jsonTypeInfo))
            {
                // ObjectCreator stays null because the type is built only through its one-argument
                // constructor. The deserializer collects the Id value into args[0] and the lambda
                // casts it back to LlmAzureManagedIdentityId. The property initializer closes over
                // this call's options, so property metadata is created lazily against the same
                // options that own the type info.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity(
                        (global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId)args[0]),
                    PropertyMetadataInitializer = _ => UserAssignedManagedIdentityPropInit(options),
                    ConstructorParameterMetadataInitializer = UserAssignedManagedIdentityCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId) }, null),
                    SerializeHandler = UserAssignedManagedIdentitySerializeHandler,
                    PolymorphismOptions = new()
                };

                // CreateObjectInfo combines the creator, the lazy initializers and
                // SerializeHandler into one contract bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity>(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
                // Disallow makes deserialization throw a JsonException on any JSON property that
                // does not map to Id. For example, an object with an extra "Name" property fails
                // instead of being silently ignored.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Set on both branches, including when a runtime converter was found, so the returned
            // info always reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Builds the single property contract for UserAssignedManagedIdentity. It runs only when
        /// the property list is first needed, through the lambda passed as
        /// PropertyMetadataInitializer.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UserAssignedManagedIdentityPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of property descriptors filled in below; here
            // there is exactly one, Id.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            // Converter is null, so Id is read and written with the contract resolved for
            // LlmAzureManagedIdentityId, which is the polymorphic one defined later in this file.
            // JsonPropertyName is null, so the JSON name comes from "Id" after any naming policy
            // in the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity)obj).Id,
                Setter = static (obj, value) => __set_UserAssignedManagedIdentity_Id((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity).GetProperty("Id", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The property info is created with the same options as the owning type so both share
            // converters and naming policy.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>(options, info0);
            // A required property makes deserialization throw when the JSON object has no Id
            // member at all.
            properties[0].IsRequired = true;
            // Both nullability flags are false. When the options respect nullable annotations, a
            // null Id is rejected on write and on read.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Returned to the object contract, which matches the entries to the constructor
            // parameters by name.
            return properties;
        }
        /// <summary>
        /// Serializes without going through the property contracts. Property names come from
        /// PropName_Id rather than from the runtime naming policy, and the library uses this path
        /// only when the options fit the ones this context was built for.
        /// </summary>
        private void UserAssignedManagedIdentitySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity? value)
        {
            // A null record is written as a JSON null literal and not as an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The name is written separately because the value that follows is a whole nested
            // object produced by another contract.
            writer.WritePropertyName(PropName_Id);
            // The nested value goes through the LlmAzureManagedIdentityId contract, so it is
            // written polymorphically. A ClientId instance, for example, appears as an object
            // starting with "type": "client-id" followed by that variant's own members.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Id, LlmAzureManagedIdentityId);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the constructor parameters of UserAssignedManagedIdentity. Each Position has
        /// to match the args index used by the creator lambda in
        /// Create_UserAssignedManagedIdentity.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] UserAssignedManagedIdentityCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // The name ties this parameter to the Id property contract so the deserialized Id
                // value lands in args[0]. IsNullable false means a null argument is refused when
                // nullable annotations are respected.
                Name = "Id",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> WorkloadIdentity => _WorkloadIdentity ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity));

        ///<inheritdoc cref="JsonSerializerContext.GetTypeInfo(Type)"/>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> Create_WorkloadIdentity(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Like the UserAssignedManagedIdentity path, a runtime converter for WorkloadIdentity
            // takes priority. The public WorkloadIdentity property above caches whatever
            // Options.GetTypeInfo returns in _WorkloadIdentity on first access.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> jsonTypeInfo))
            {
                // The three-argument constructor receives TenantId, ClientId and
                // FederatedTokenFile as args[0], args[1] and args[2]. Reordering either this
                // lambda or WorkloadIdentityCtorParamInit without the other would put values into
                // the wrong parameters.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity(
                        (string)args[0],
                        (string)args[1],
                        (string)args[2]),
                    PropertyMetadataInitializer = _ => WorkloadIdentityPropInit(options),
                    ConstructorParameterMetadataInitializer = WorkloadIdentityCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string) }, null),
                    SerializeHandler = WorkloadIdentitySerializeHandler,
                    PolymorphismOptions = new()
                };

                // The contract ties the constructor, the three property descriptors and
                // WorkloadIdentitySerializeHandler to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity>(options, objectInfo);
                // Number handling is left to the options; no member of this record is numeric.
                jsonTypeInfo.NumberHandling = null;
                // Any JSON member besides the three strings makes deserialization fail.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Recorded on every path so callers can tell this context produced the returned info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Produces the three string property contracts of WorkloadIdentity in the order TenantId,
        /// ClientId, FederatedTokenFile.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkloadIdentityPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length 3 must match the three descriptors assigned below.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // TenantId uses the default string converter because Converter is null. Its JSON name
            // is "TenantId" after any naming policy.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj).TenantId,
                Setter = static (obj, value) => __set_WorkloadIdentity_TenantId((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TenantId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity).GetProperty("TenantId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Each CreatePropertyInfo call receives the shared options so all three strings follow
            // the same settings.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // TenantId must appear in the JSON, or deserialization throws.
            properties[0].IsRequired = true;
            // The property is declared non-nullable for reading and writing, which is enforced
            // only when the options respect nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // The ClientId descriptor differs from TenantId only in the getter, the setter
            // accessor and the names.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj).ClientId,
                Setter = static (obj, value) => __set_WorkloadIdentity_ClientId((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ClientId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity).GetProperty("ClientId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Stored at index 1, the same position ClientId takes among the constructor
            // parameters.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // A missing ClientId fails deserialization just like a missing TenantId.
            properties[1].IsRequired = true;
            // A null ClientId counts as a nullability violation under the same conditions as
            // TenantId.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // FederatedTokenFile is the third string member and is handled exactly like the other
            // two.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj).FederatedTokenFile,
                Setter = static (obj, value) => __set_WorkloadIdentity_FederatedTokenFile((global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FederatedTokenFile",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity).GetProperty("FederatedTokenFile", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Index 2 fills the last slot of the three-element array.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // All three members are required, so an object such as {"TenantId": "t", "ClientId":
            // "c"} with no FederatedTokenFile fails to deserialize.
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            // Non-null on both read and write, matching IsNullable false on the constructor
            // parameter.
            properties[2].IsSetNullable = false;

            // The array now holds exactly three entries and no slot is left null.
            return properties;
        }
        /// <summary>
        /// Writes a WorkloadIdentity as one flat object of three string members. Names come from
        /// the PropName_ fields and not from a runtime naming policy.
        /// </summary>
        private void WorkloadIdentitySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity? value)
        {
            // A null record turns into the JSON literal null.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Utf8JsonWriter.WriteString writes a JSON null for a null string, so this path emits
            // null rather than throwing even though the property contract declares the member
            // non-nullable.
            writer.WriteString(PropName_TenantId, value.TenantId);
            writer.WriteString(PropName_ClientId, value.ClientId);
            // The member order on output is fixed: TenantId, ClientId, FederatedTokenFile.
            writer.WriteString(PropName_FederatedTokenFile, value.FederatedTokenFile);
            writer.WriteEndObject();
        }
        /// <summary>
        /// The parameter list for the WorkloadIdentity constructor. Positions 0 to 2 line up with
        /// the casts of args[0] to args[2] in Create_WorkloadIdentity.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WorkloadIdentityCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // None of the three parameters has a default, so each must come from its required
                // JSON member.
                Name = "TenantId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ClientId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "FederatedTokenFile",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId> LlmAzureManagedIdentityId => _LlmAzureManagedIdentityId ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId));

        ///<inheritdoc cref="JsonSerializerContext.GetTypeInfo(Type)"/>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId> Create_LlmAzureManagedIdentityId(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter for LlmAzureManagedIdentityId would replace the polymorphic
            // handling configured below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId> jsonTypeInfo))
            {
                // Both creators are null, so the base type is never built directly.
                // Deserialization has to find a known discriminator and hand off to a derived
                // contract. SerializeHandler is also null, so writing goes through the
                // metadata-driven converter, which is the one that emits the discriminator.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LlmAzureManagedIdentityIdPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = null,
                    SerializeHandler = null,
                    PolymorphismOptions = new()
                    {
                        IgnoreUnrecognizedTypeDiscriminators = false,
                        TypeDiscriminatorPropertyName = "type",
                        UnknownDerivedTypeHandling = global::System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
                        DerivedTypes =
                        {
                            new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId), "client-id"),
                            new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ResourceId), "resource-id"),
                            new global::System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ObjectId), "object-id"),
                        },
                    }
                };

                // The discriminator is read from "type". Values "client-id", "resource-id" and
                // "object-id" select ClientId, ResourceId and ObjectId. With
                // IgnoreUnrecognizedTypeDiscriminators false, an unlisted value such as "name"
                // throws on read. FailSerialization makes writing a runtime subtype outside these
                // three throw instead of falling back to the base.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId>(options, objectInfo);
                // Number handling is inherited from the options.
                jsonTypeInfo.NumberHandling = null;
                // The base contributes no properties, so Disallow rejects unknown members together
                // with whatever the selected derived contract does not map.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Set even when a runtime converter replaced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The base type exposes no serializable properties; its JSON shape is the "type"
        /// discriminator plus the members of the chosen derived type.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAzureManagedIdentityIdPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // An empty array, not null, tells the library that the base has zero properties.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[0];
            return properties;
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId> ClientId => _ClientId ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId));

        ///<inheritdoc cref="JsonSerializerContext.GetTypeInfo(Type)"/>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId> Create_ClientId(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The ClientId variant, selected on read by "type": "client-id", gets its own contract
            // here, unless a runtime converter is registered for it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId> jsonTypeInfo))
            {
                // Built through a one-string constructor whose value arrives in args[0].
                // ClientIdPropInit and ClientIdCtorParamInit have to agree with that single
                // position.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId(
                        (string)args[0]),
                    PropertyMetadataInitializer = _ => ClientIdPropInit(options),
                    ConstructorParameterMetadataInitializer = ClientIdCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string) }, null),
                    SerializeHandler = ClientIdSerializeHandler,
                    PolymorphismOptions = new()
                };

                // ClientIdSerializeHandler is attached for the fast write path; polymorphic writes
                // through the base contract still add the discriminator.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureManagedIdentityId.ClientId>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // Unknown members inside a ClientId object fail deserialization the same way as in
                // the other contracts.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Every Create_ method in this file ends by recording the context as the resolver, so
            // the derived contract reports the same origin as its base.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
