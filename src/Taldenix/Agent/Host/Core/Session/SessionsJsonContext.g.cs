#nullable enable
#pragma warning disable CS0162, CS0219, CS1591, IDE0060, SA1129, SA1204, SA1312

namespace Taldenix.Agent.Host.Core.Session
{
    using global::Taldenix.Agent.Host.Core.Agent;
    using global::Taldenix.Agent.Host.Inference.Connect;
    using global::Taldenix.Agent.Host.Inference.Contracts.Client;
    using global::Taldenix.Agent.Host.Inference.Contracts.Protocol;
    using global::Taldenix.Agent.Host.Inference.Contracts;
    using global::Taldenix.Agent.Host.Core.Projects;
    using global::Taldenix.Agent.Core;
    using global::Taldenix.Agent.Plugin;
    using global::Taldenix.Agent.Sdk;
    using global::Taldenix.Common.Git.Abstractions;
    using global::Taldenix.Common.Workspaces.Abstractions;
    using global::Taldenix.Inference.Common.Models;
    using global::Taldenix.Inference.Common.Client;
    using global::Taldenix.Inference.Common.Runtime;
    using global::Taldenix.Inference.Common.LLM;
    using global::Taldenix.Agent.Host.SessionStore.Format;
    using global::Taldenix.Inference.Connect.Common;
    using global::Taldenix.Inference.Connect.LLM;
    using global::Taldenix.Inference.Connect.Runtime;
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.ComponentModel;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Numerics;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Nodes;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::Taldenix.Agent.Sdk.Inference;

    internal sealed partial class SessionsJson
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RosterDataPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Projects.Project[]?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SessionManager.RosterData),
                Converter = null,
                Getter = static obj => ((SessionManager.RosterData)obj).Projects,
                Setter = static (obj, value) => __set_RosterData_Projects((SessionManager.RosterData)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Projects",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SessionManager.RosterData).GetProperty("Projects", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]), global::System.Type.EmptyTypes, null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<StoredSession[]?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SessionManager.RosterData),
                Converter = null,
                Getter = static obj => ((SessionManager.RosterData)obj).Sessions,
                Setter = static (obj, value) => __set_RosterData_Sessions((SessionManager.RosterData)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sessions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SessionManager.RosterData).GetProperty("Sessions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(StoredSession[]), global::System.Type.EmptyTypes, null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<global::System.Guid, StoredPromptQueueSnapshot>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SessionManager.RosterData),
                Converter = null,
                Getter = static obj => ((SessionManager.RosterData)obj).Queues,
                Setter = static (obj, value) => __set_RosterData_Queues((SessionManager.RosterData)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Queues",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SessionManager.RosterData).GetProperty("Queues", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, StoredPromptQueueSnapshot>), global::System.Type.EmptyTypes, null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        private void RosterDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, SessionManager.RosterData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Projects);
            ProjectArraySerializeHandler(writer, value.Projects);
            writer.WritePropertyName(PropName_Sessions);
            StoredSessionArraySerializeHandler(writer, value.Sessions);
            writer.WritePropertyName(PropName_Queues);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Queues, DictionaryGuidStoredPromptQueueSnapshot);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RosterDataCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Projects",
                ParameterType = typeof(global::Taldenix.Agent.Host.Core.Projects.Project[]),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Sessions",
                ParameterType = typeof(StoredSession[]),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Queues",
                ParameterType = typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, StoredPromptQueueSnapshot>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SessionObservationsHandoff> SessionObservationsHandoff => _SessionObservationsHandoff ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SessionObservationsHandoff>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff> Create_SessionObservationsHandoff(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff((global::Taldenix.Agent.Sdk.TokenUsageSummary)args[0], (global::Taldenix.Agent.Sdk.Inference.LlmUsage?)args[1], (global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus?)args[2], (global::Taldenix.Agent.Sdk.ContextUsageSnapshot)args[3], (long)args[4]),
                    PropertyMetadataInitializer = _ => SessionObservationsHandoffPropInit(options),
                    ConstructorParameterMetadataInitializer = SessionObservationsHandoffCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary), typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), typeof(global::Taldenix.Agent.Sdk.ContextUsageSnapshot), typeof(long) }, null),
                    SerializeHandler = SessionObservationsHandoffSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SessionObservationsHandoffPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.TokenUsageSummary>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj).Tokens,
                Setter = static (obj, value) => __set_SessionObservationsHandoff_Tokens((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tokens",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetProperty("Tokens", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary), global::System.Type.EmptyTypes, null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.Inference.LlmUsage?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj).Usage,
                Setter = static (obj, value) => __set_SessionObservationsHandoff_Usage((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Usage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetProperty("Usage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage), global::System.Type.EmptyTypes, null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj).ContextStatus,
                Setter = static (obj, value) => __set_SessionObservationsHandoff_ContextStatus((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContextStatus",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetProperty("ContextStatus", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus), global::System.Type.EmptyTypes, null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.ContextUsageSnapshot>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj).Context,
                Setter = static (obj, value) => __set_SessionObservationsHandoff_Context((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Context",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetProperty("Context", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Taldenix.Agent.Sdk.ContextUsageSnapshot), global::System.Type.EmptyTypes, null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj).ContextGeneration,
                Setter = static (obj, value) => __set_SessionObservationsHandoff_ContextGeneration((global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ContextGeneration",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff).GetProperty("ContextGeneration", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Type.EmptyTypes, null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void SessionObservationsHandoffSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.SessionObservationsHandoff? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Tokens);
            TokenUsageSummarySerializeHandler(writer, value.Tokens);
            writer.WritePropertyName(PropName_Usage);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Usage, SdkLlmUsage);
            writer.WritePropertyName(PropName_ContextStatus);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ContextStatus, SdkLlmAgentContextStatus);
            writer.WritePropertyName(PropName_Context);
            ContextUsageSnapshotSerializeHandler(writer, value.Context);
            writer.WriteNumber(PropName_ContextGeneration, value.ContextGeneration);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SessionObservationsHandoffCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Tokens",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.TokenUsageSummary),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Usage",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.Inference.LlmUsage),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ContextStatus",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.Inference.LlmAgentContextStatus),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Context",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.ContextUsageSnapshot),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ContextGeneration",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };
    }
}
