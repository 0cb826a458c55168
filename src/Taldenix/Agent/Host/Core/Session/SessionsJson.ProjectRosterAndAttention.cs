/*
 * Describes two types to System.Text.Json without runtime reflection over their shapes:
 * SessionAttention, and ProjectRoster with its eight properties. For ProjectRoster it supplies a
 * table of getters and setters, a list of five constructor parameters, and a writer that emits the
 * object directly. The constructor list covers Project, Sessions, Archived, Attention and Working,
 * so Conversation and Workers can only come from their setters, and Rows, which has no setter, is
 * only ever written. For SessionAttention it builds object metadata around a three-bool
 * constructor unless the options already hold a custom converter for that type.
 */
#pragma warning disable CS8981, IL2026, IL2118, IL3000, IL3001, SYSLIB1034, SYSLIB1221

namespace Taldenix.Agent.Host.Core.Session
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using global::Taldenix.Agent.Host.Core.Projects;
    using global::Taldenix.Agent.Host.Core.Session;

    internal sealed partial class SessionsJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Resolves the metadata through Options on first access and keeps it in _SessionAttention,
        /// so later reads return the cached instance without another lookup.
        /// </summary>
        public JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionAttention> SessionAttention => this._SessionAttention ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionAttention>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Session.SessionAttention));
        /// <summary>
        /// Builds one JsonPropertyInfo per ProjectRoster property, in the order Project, Sessions,
        /// Archived, Attention, Working, Conversation, Workers, Rows. The writer below emits
        /// properties in this same order.
        /// </summary>
        private static JsonPropertyInfo[] ProjectRosterPropInit(JsonSerializerOptions options)
        {
            // The size is fixed at eight, one slot for each entry filled below; adding a property
            // means growing this array and adding a slot.
            var properties = new JsonPropertyInfo[8];
            // The getter casts the boxed object to ProjectRoster and reads the property. The
            // setter passes the value to the matching __set_ helper rather than assigning it
            // directly.
            var info = new JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Projects.Project>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Project,
                Setter                  = static (obj, value) => __set_ProjectRoster_Project((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Project",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Project", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Host.Core.Projects.Project), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo combines these values with the shared options, so converters and
            // naming policy come from options and not from this record.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Host.Core.Projects.Project>(options, info);
            // Marking both directions as not nullable lets the serializer treat a JSON null for
            // Project as invalid when nullable annotations are enforced.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Sessions uses the same pattern as Project, typed as a read-only list of
            // SessionRowView.
            var info1 = new JsonPropertyInfoValues<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Sessions,
                Setter                  = static (obj, value) => __set_ProjectRoster_Sessions((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Sessions",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Sessions", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Sessions, Archived and Workers all get the same non-nullable get and set flags, so
            // an empty list must be written as [] rather than null.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Archived has the same element type as Sessions, and its writer below reuses the same
            // list handler.
            var info2 = new JsonPropertyInfoValues<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Archived,
                Setter                  = static (obj, value) => __set_ProjectRoster_Archived((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Archived",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Archived", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // Attention is serialized through its own type info instead of an inline handler; see
            // the writer below.
            var info3 = new JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Session.Attention>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Attention,
                Setter                  = static (obj, value) => __set_ProjectRoster_Attention((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Attention",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Attention", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Host.Core.Session.Attention), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Attention, Working and Conversation leave IsGetNullable and IsSetNullable unset, so
            // their nullability stays at whatever CreatePropertyInfo assigns.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Host.Core.Session.Attention>(options, info3);

            // Working is a plain bool, and NumberHandling is left null, so the value is read and
            // written as a JSON true or false.
            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Working,
                Setter                  = static (obj, value) => __set_ProjectRoster_Working((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Working",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Working", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Nullability flags matter little here because a bool value can never be null.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // Conversation holds a single SessionRowView, not a list, so the writer uses the
            // single-row handler for it.
            var info5 = new JsonPropertyInfoValues<global::Taldenix.Agent.Host.Core.Session.SessionRowView>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Conversation,
                Setter                  = static (obj, value) => __set_ProjectRoster_Conversation((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Conversation",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Conversation", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::Taldenix.Agent.Host.Core.Session.SessionRowView), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Conversation is absent from the constructor parameter list, so on read its value can
            // arrive only through __set_ProjectRoster_Conversation after the object is built.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Host.Core.Session.SessionRowView>(options, info5);

            // Workers reuses the list shape of Sessions and, like Conversation, is not a
            // constructor parameter.
            var info6 = new JsonPropertyInfoValues<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Workers,
                Setter                  = static (obj, value) => __set_ProjectRoster_Workers((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj, value),
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Workers",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Workers", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Like Sessions and Archived, Workers rejects null in both directions when nullable
            // annotations are enforced.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // Rows is exposed as IEnumerable and has a null Setter, so a Rows field in incoming
            // JSON has nothing to assign to.
            var info7 = new JsonPropertyInfoValues<IEnumerable<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>
            {
                IsProperty              = true,
                IsPublic                = true,
                IsVirtual               = false,
                DeclaringType           = typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster),
                Converter               = null,
                Getter                  = static obj => ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)obj).Rows,
                Setter                  = null,
                IgnoreCondition         = default(JsonIgnoreCondition?),
                HasJsonInclude          = false,
                IsExtensionData         = false,
                NumberHandling          = default(JsonNumberHandling?),
                PropertyName            = "Rows",
                JsonPropertyName        = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Session.ProjectRoster).GetProperty("Rows", BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(IEnumerable<global::Taldenix.Agent.Host.Core.Session.SessionRowView>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Rows goes last and is the only entry of the eight without a setter.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<IEnumerable<global::Taldenix.Agent.Host.Core.Session.SessionRowView>>(options, info7);
            // Only the getter flag is set, because with no setter there is no set side to mark.
            properties[7].IsGetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes a ProjectRoster as one JSON object without going through the property table. A
        /// change to ProjectRoster's properties has to be repeated here as well as in
        /// ProjectRosterPropInit.
        /// </summary>
        private void ProjectRosterSerializeHandler(Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Session.ProjectRoster? value)
        {
            // A null roster becomes a bare JSON null, with no start or end object written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            // Each property name is written from a PropName_ value and then handed to the handler
            // for that value's type. Writing the name before the value keeps the writer inside a
            // valid object.
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_Project);
            ProjectSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Project);
            // Sessions, Archived and Workers share one list handler, so their arrays are written
            // the same way.
            writer.WritePropertyName(PropName_Sessions);
            IReadOnlyListSessionRowViewSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Sessions);
            writer.WritePropertyName(PropName_Archived);
            IReadOnlyListSessionRowViewSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Archived);
            // Attention is the only member written through JsonSerializer with this context's
            // Attention metadata. Any converter chosen for Attention therefore applies here as
            // well.
            writer.WritePropertyName(PropName_Attention);
            JsonSerializer.Serialize(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Attention, this.Attention);
            // WriteBoolean writes the name and the value in one call, so no separate
            // WritePropertyName precedes it.
            writer.WriteBoolean(PropName_Working, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Working);
            // Conversation goes through the single-row handler, so a null row inside it is passed
            // on to that handler.
            writer.WritePropertyName(PropName_Conversation);
            SessionRowViewSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Conversation);
            writer.WritePropertyName(PropName_Workers);
            IReadOnlyListSessionRowViewSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Workers);
            // Rows is enumerated at write time through the IEnumerable handler, so a lazy sequence
            // is evaluated here.
            writer.WritePropertyName(PropName_Rows);
            IEnumerableSessionRowViewSerializeHandler(writer, ((global::Taldenix.Agent.Host.Core.Session.ProjectRoster)value).Rows);
            // Closes the object opened above, after all eight members have been written.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists ProjectRoster's constructor parameters by name, type and position. Position 0 to 4
        /// must match the real constructor's argument order, and each Name must match a property in
        /// the table so incoming JSON can be routed to it.
        /// </summary>
        private static JsonParameterInfoValues[] ProjectRosterCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // HasDefaultValue is false for every parameter, so no default is recorded for any
                // of the five constructor arguments.
                Name             = "Project",
                ParameterType    = typeof(global::Taldenix.Agent.Host.Core.Projects.Project),
                Position         = 0,
                HasDefaultValue  = false,
                DefaultValue     = null,
                IsNullable       = false,
            },
            new JsonParameterInfoValues
            {
                Name             = "Sessions",
                ParameterType    = typeof(IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>),
                Position         = 1,
                HasDefaultValue  = false,
                DefaultValue     = null,
                IsNullable       = false,
            },
            new JsonParameterInfoValues
            {
                Name             = "Archived",
                ParameterType    = typeof(IReadOnlyList<global::Taldenix.Agent.Host.Core.Session.SessionRowView>),
                Position         = 2,
                HasDefaultValue  = false,
                DefaultValue     = null,
                IsNullable       = false,
            },
            new JsonParameterInfoValues
            {
                Name             = "Attention",
                ParameterType    = typeof(global::Taldenix.Agent.Host.Core.Session.Attention),
                Position         = 3,
                HasDefaultValue  = false,
                DefaultValue     = null,
                IsNullable       = false,
            },
            new JsonParameterInfoValues
            {
                Name             = "Working",
                ParameterType    = typeof(bool),
                Position         = 4,
                HasDefaultValue  = false,
                DefaultValue     = null,
                IsNullable       = false,
            }
        };

        /// <summary>
        /// Returns SessionAttention metadata and sets this context as its originating resolver
        /// whichever branch is taken.
        /// </summary>
        private JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionAttention> Create_SessionAttention(JsonSerializerOptions options)
        {
            // When the options already provide a converter for SessionAttention, that result is
            // used as is and none of the object metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Session.SessionAttention>(options, out JsonTypeInfo<global::Taldenix.Agent.Host.Core.Session.SessionAttention> jsonTypeInfo))
            {
                // Property and constructor metadata are supplied as initializers, so
                // SessionAttentionPropInit and SessionAttentionCtorParamInit run only when the
                // serializer asks for them.
                var info = new JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Session.SessionAttention>
                {
                    // With ObjectCreator null, a SessionAttention can only be built through the
                    // three-argument constructor. args[0] to args[2] are cast to bool in parameter
                    // order, so the parameter list must describe three bool arguments in the
                    // constructor's order.
                    ObjectCreator                    = null,
                    ObjectWithParameterizedConstructorCreator  = static args => new global::Taldenix.Agent.Host.Core.Session.SessionAttention((bool)args[0], (bool)args[1], (bool)args[2]),
                    PropertyMetadataInitializer      = _ => SessionAttentionPropInit(options),
                    ConstructorParameterMetadataInitializer  = SessionAttentionCtorParamInit,
                    ConstructorAttributeProviderFactory  = static () => typeof(global::Taldenix.Agent.Host.Core.Session.SessionAttention).GetConstructor(BindingFlags.Default | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(bool), typeof(bool), typeof(bool)], null),
                    SerializeHandler                 = SessionAttentionSerializeHandler,
                    PolymorphismOptions              = new JsonPolymorphismOptions(),
                    TypeClassifierFactory            = null
                };
                // The finished object info pairs these callbacks with the given options, and its
                // SerializeHandler lets writing bypass the property table.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Session.SessionAttention>(options, info);
                // Clears any number handling on the type, so its fields use the defaults from
                // options.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }
            // Recording this context as the origin of the metadata applies to both the
            // converter-backed result and the freshly built one.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
