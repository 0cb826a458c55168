/*
 * Describes WorkerDetails to System.Text.Json without runtime reflection, and exposes type info
 * for the WorkStopOperation and WorkStopState types. WorkerDetailsPropInit builds the per-property
 * metadata the serializer uses to read and write each member. WorkerDetailsCtorParamInit lists the
 * constructor parameters, so deserialization can collect the values first and then construct the
 * object. WorkerDetailsSerializeHandler writes a WorkerDetails straight to a Utf8JsonWriter,
 * passing nested values to sibling handlers. The property table, the parameter list and the
 * handler all use the same ten members in the same order.
 */
#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.

namespace Taldenix.Agent.Host.Core.Session
{
    internal sealed partial class SessionsJson
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per WorkerDetails member, at indexes 0 through 9. The
        /// serializer uses this table when it cannot take the direct-write path, and for reading.
        /// Each entry pairs a JSON name with a typed getter and a setter. Entries that hold
        /// non-nullable reference types also mark themselves as not accepting null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkerDetailsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must match the number of entries filled below. If another entry
            // were written at index 10, the assignment would throw IndexOutOfRangeException. If
            // the length grew without a matching entry, the array would end with an empty slot.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            // Guid is a value type and cannot be null, so no nullability flags are set on this
            // entry after it is created.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // Converter is null, so the converter for each member type is resolved from the
                // options. IgnoreCondition is default, so the property is not skipped on its own
                // terms.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).OriginatingSessionId,
                Setter = static (obj, value) => __set_WorkerDetails_OriginatingSessionId((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OriginatingSessionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("OriginatingSessionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo joins the options with the values above into the live metadata
            // object stored at index 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).OwnerPluginId,
                Setter = static (obj, value) => __set_WorkerDetails_OwnerPluginId((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OwnerPluginId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("OwnerPluginId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // OwnerPluginId sits at index 1, which matches its position in the constructor
            // parameter list and in the serialize handler.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // When the options enable RespectNullableAnnotations, these two flags make the
            // serializer reject a null on write or read. Without that option the flags have no
            // effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Task,
                Setter = static (obj, value) => __set_WorkerDetails_Task((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Task",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Task", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Task is a non-nullable string. It gets the same pair of null-rejection flags as
            // OwnerPluginId.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Instructions is declared string?, the only nullable reference member here. The
            // reflection lookup below still uses typeof(string), because a nullable reference
            // annotation is not a separate runtime type.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Instructions,
                Setter = static (obj, value) => __set_WorkerDetails_Instructions((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Instructions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Instructions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // No IsGetNullable or IsSetNullable settings follow, so a null Instructions is allowed
            // in both directions, even with RespectNullableAnnotations on.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.FileScopeSnapshot>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Files,
                Setter = static (obj, value) => __set_WorkerDetails_Files((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Files",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Files", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Sdk.FileScopeSnapshot), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Files holds a nested object. Marking it non-nullable lets strict options reject a
            // JSON null in place of the snapshot.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.FileScopeSnapshot>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.ExecutionPolicy>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Policy,
                Setter = static (obj, value) => __set_WorkerDetails_Policy((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Policy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Policy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Policy is treated the same way as Files: a nested object with both null flags set to
            // false.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.ExecutionPolicy>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // Sequence is a long, a value type. No null flags are needed, and on write it is
            // emitted with WriteNumber.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Sequence,
                Setter = static (obj, value) => __set_WorkerDetails_Sequence((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info6);

            // Turns is declared as an interface type. The getter returns whatever list instance
            // the object holds, and reading depends on the type info resolved for IReadOnlyList of
            // BackgroundWorkerTurn.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Turns,
                Setter = static (obj, value) => __set_WorkerDetails_Turns((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Turns",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Turns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Index 7 holds the turn list. The flags that follow stop a JSON null from standing in
            // for the list when the options respect nullable annotations.
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>>(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).Workspace,
                Setter = static (obj, value) => __set_WorkerDetails_Workspace((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Workspace",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("Workspace", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Workspace takes index 8 and is marked non-nullable in both directions, as the other
            // nested snapshots are.
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot>(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj).OutcomeDelivery,
                Setter = static (obj, value) => __set_WorkerDetails_OutcomeDelivery((global::Taldenix.Agent.Host.Core.Session.WorkerDetails)obj, value!),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OutcomeDelivery",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.WorkerDetails).GetProperty("OutcomeDelivery", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery), global::System.Array.Empty<global::System.Type>(), null)
            };
            // OutcomeDelivery fills the last slot. No nullability flags follow this entry.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery>(options, info9);
            // The caller receives the filled array. Its order sets the order in which properties
            // are listed in the type's metadata.
            return properties;
        }

        /// <summary>
        /// Writes one WorkerDetails as a JSON object, without using the property table. Each name
        /// comes from a PropName_ field, and the members go out in the fixed order
        /// OriginatingSessionId, OwnerPluginId, Task, Instructions, Files, Policy, Sequence, Turns,
        /// Workspace, OutcomeDelivery. No member is skipped, so null members appear as explicit
        /// null values.
        /// </summary>
        private void WorkerDetailsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.WorkerDetails? value)
        {
            // A null WorkerDetails becomes the JSON literal null rather than an empty object. This
            // keeps the writer's state valid when the value sits inside an array or another
            // property.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every write between this call and WriteEndObject must be a name-and-value pair.
            // Otherwise a validating writer throws InvalidOperationException.
            writer.WriteStartObject();
            // The Guid overload writes the standard hyphenated form: 32 hex digits in 8-4-4-4-12
            // groups, 36 characters inside quotes.
            writer.WriteString(PropName_OriginatingSessionId, value.OriginatingSessionId);
            // When the string is null, WriteString emits the JSON null literal instead of a quoted
            // string.
            writer.WriteString(PropName_OwnerPluginId, value.OwnerPluginId);
            writer.WriteString(PropName_Task, value.Task);
            // A null Instructions is written as "Instructions":null, so the property is always
            // present in the output.
            writer.WriteString(PropName_Instructions, value.Instructions);
            // Writes only the name. The next handler writes the value, and the two calls must stay
            // adjacent because a second name before a value is invalid for the writer.
            writer.WritePropertyName(PropName_Files);
            // Nested objects go to their own handlers. Those handlers write the value in place,
            // including a null literal if the member is null.
            FileScopeSnapshotSerializeHandler(writer, value.Files);
            writer.WritePropertyName(PropName_Policy);
            ExecutionPolicySerializeHandler(writer, value.Policy);
            // Sequence is written as a bare JSON number. For example, 42 becomes "Sequence":42.
            writer.WriteNumber(PropName_Sequence, value.Sequence);
            writer.WritePropertyName(PropName_Turns);
            // The list handler writes the JSON array that follows the Turns name written just
            // before it.
            IReadOnlyListBackgroundWorkerTurnSerializeHandler(writer, value.Turns);
            writer.WritePropertyName(PropName_Workspace);
            WorkerWorkspaceSnapshotSerializeHandler(writer, value.Workspace);
            writer.WritePropertyName(PropName_OutcomeDelivery);
            // OutcomeDelivery goes through JsonSerializer with the context's WorkerOutcomeDelivery
            // type info. Any converter attached to that type info therefore applies here.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.OutcomeDelivery, WorkerOutcomeDelivery);
            // Closes the object opened above, after all ten members have been written.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the ten WorkerDetails constructor parameters. Position is the argument index, and
        /// Name is matched against incoming JSON property names. HasDefaultValue is false for every
        /// entry, so no parameter supplies a fallback value. A member missing from the JSON gets
        /// the type's default unless the options require constructor parameters, in which case
        /// reading fails.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WorkerDetailsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Each Name equals a PropertyName in the property table, which lets a JSON
                // property be routed to its constructor argument.
                Name = "OriginatingSessionId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "OwnerPluginId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Task",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Instructions",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Files",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.FileScopeSnapshot),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Policy",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Sequence",
                ParameterType = typeof(long),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Turns",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Agent.Sdk.BackgroundWorkerTurn>),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Workspace",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.WorkerWorkspaceSnapshot),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "OutcomeDelivery",
                ParameterType = typeof(global::Taldenix.Agent.Sdk.WorkerOutcomeDelivery),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Returns the cached type info for WorkStopOperation. On first access the ??= asks
        /// Options.GetTypeInfo and keeps the result in the backing field. The cast assumes the
        /// returned info is for that exact type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation> WorkStopOperation
        {
            // Later calls return the stored field without asking the options again. Two first
            // calls running at the same time could each fetch the info, and the last assignment is
            // the one kept.
            get => _WorkStopOperation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.WorkStopOperation));
        }

        /// <summary>
        /// Builds the type info for WorkStopOperation. A converter supplied at runtime through the
        /// options takes priority, and the built-in enum converter is used only when there is none.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation> Create_WorkStopOperation(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The try method returns true and fills jsonTypeInfo when the options hold a custom
            // converter for WorkStopOperation, and in that case the fallback below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation> jsonTypeInfo))
            {
                // Without a custom converter, the value is handled by the enum converter for the
                // options. For example, a converter registered in the options that writes names
                // would have been caught by the check above instead.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Taldenix.Agent.Host.Core.Session.WorkStopOperation>(options));
            }
            // Records this context as the resolver that produced the info. The options use this to
            // tell where a type info came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Works the same way as the WorkStopOperation accessor: the info is fetched once from
        /// Options.GetTypeInfo, cast, and kept in its backing field for later calls.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopState> WorkStopState
        {
            get => _WorkStopState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.WorkStopState>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.WorkStopState));
        }
    }
}
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code
#pragma warning restore IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.
