using System;
using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Session
{
    internal sealed partial class SessionsJson : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void StoredSessionSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.StoredSession? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_Id, value.Id);
            writer.WriteString(PropName_ProjectId, value.ProjectId);
            writer.WritePropertyName(PropName_Kind);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ConversationKind);
            writer.WritePropertyName(PropName_Status);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Status, SessionStatus);
            writer.WriteNumber(PropName_LifecycleRevision, value.LifecycleRevision);
            writer.WriteString(PropName_Title, value.Title);
            writer.WriteString(PropName_Created, value.Created);
            writer.WriteString(PropName_Updated, value.Updated);
            writer.WriteBoolean(PropName_Archived, value.Archived);
            writer.WritePropertyName(PropName_Model);
            ModelSelectionSerializeHandler(writer, value.Model);
            writer.WritePropertyName(PropName_Grants);
            IReadOnlyListStringSerializeHandler(writer, value.Grants);
            writer.WritePropertyName(PropName_Mode);
            System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, PermissionMode);
            writer.WriteNumber(PropName_Revision, value.Revision);
            writer.WriteBoolean(PropName_AllowRuntimeBackgroundWork, value.AllowRuntimeBackgroundWork);
            writer.WritePropertyName(PropName_ProjectStopOwnerId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.ProjectStopOwnerId, NullableGuid);
            writer.WriteNumber(PropName_Position, value.Position);
            writer.WriteString(PropName_Focus, value.Focus);
            writer.WritePropertyName(PropName_Directories);
            IReadOnlyListStringSerializeHandler(writer, value.Directories);
            writer.WritePropertyName(PropName_ReadDirectories);
            IReadOnlyListStringSerializeHandler(writer, value.ReadDirectories);
            writer.WriteNumber(PropName_HistoryStart, value.HistoryStart);
            writer.WritePropertyName(PropName_ClearedContextSequence);
            System.Text.Json.JsonSerializer.Serialize(writer, value.ClearedContextSequence, NullableInt64);
            writer.WriteString(PropName_PrimaryDirectory, value.PrimaryDirectory);
            writer.WritePropertyName(PropName_CreatedWorkspaces);
            IReadOnlyListStringSerializeHandler(writer, value.CreatedWorkspaces);
            writer.WriteBoolean(PropName_WorkspaceBlocked, value.WorkspaceBlocked);
            writer.WriteString(PropName_WorkspaceError, value.WorkspaceError);
            writer.WritePropertyName(PropName_SourceSessionId);
            System.Text.Json.JsonSerializer.Serialize(writer, value.SourceSessionId, NullableGuid);
            writer.WritePropertyName(PropName_Worker);
            WorkerDetailsSerializeHandler(writer, value.Worker);
            writer.WriteEndObject();
        }

        private static System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StoredSessionCtorParamInit() => new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ProjectId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.ConversationKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Status",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.SessionStatus),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "LifecycleRevision",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Title",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Created",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Updated",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Archived",
                ParameterType = typeof(bool),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Model",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.ModelSelection),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Grants",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = default(global::System.Collections.Generic.IReadOnlyList<string>),
                IsNullable = true,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Mode",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.PermissionMode),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = global::Taldenix.Agent.Sdk.PermissionMode.ExecuteReadOnly,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Revision",
                ParameterType = typeof(long),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = 0L,
                IsNullable = false,
            },
            new System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AllowRuntimeBackgroundWork",
                ParameterType = typeof(bool),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = false,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::Taldenix.Agent.Host.Core.Session.StoredSession[]"/> type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredSession[]> StoredSessionArray
        {
            get => _StoredSessionArray ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredSession[]>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.StoredSession[]));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredSession[]> Create_StoredSessionArray(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.StoredSession[]> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.StoredSession[]>(options, out jsonTypeInfo))
            {
                var collectionInfo = new System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Taldenix.Agent.Host.Core.Session.StoredSession[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = StoredSessionArraySerializeHandler,
                    PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Taldenix.Agent.Host.Core.Session.StoredSession>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }


        private void StoredSessionArraySerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.StoredSession[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                StoredSessionSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="WorkerDetails"/> type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkerDetails> WorkerDetails
        {
            get => _WorkerDetails ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkerDetails>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkerDetails> Create_WorkerDetails(System.Text.Json.JsonSerializerOptions options)
        {
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkerDetails> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.WorkerDetails>(options, out jsonTypeInfo))
            {
                var objectInfo = new System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Session.WorkerDetails>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::Taldenix.Agent.Host.Core.Session.WorkerDetails((global::System.Guid)args[0], (string?)args[1], (string?)args[2], (string)args[3]!, (global::Taldenix.Agent.Sdk.FileScopeSnapshot)args[4]!, (global::Taldenix.Agent.Sdk.ExecutionPolicy)args[5]!, (long)args[6]!, (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>)args[7]!, (global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot)args[8]!, (global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery)args[9]!),
                    PropertyMetadataInitializer = _ => WorkerDetailsPropInit(options),
                    ConstructorParameterMetadataInitializer = WorkerDetailsCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::System.Guid), typeof(string), typeof(string), typeof(string), typeof(global::Taldenix.Agent.Sdk.FileScopeSnapshot), typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy), typeof(long), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>), typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot), typeof(global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery)], null),
                    SerializeHandler = WorkerDetailsSerializeHandler,
                    PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Session.WorkerDetails>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
