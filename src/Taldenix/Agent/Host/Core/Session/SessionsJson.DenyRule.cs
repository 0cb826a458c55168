/*
 * Supplies System.Text.Json metadata for DenyRule and Project inside the SessionsJson serializer
 * context. Each Create_ method first lets a converter registered at runtime in the options take
 * over. Only when none is registered does it build object metadata, which reads JSON through the
 * type's parameterized constructor and writes it through a dedicated handler. The property and
 * constructor-parameter arrays come from initializer delegates, and the two must agree on names
 * and positions so that read values reach the right constructor arguments. Project metadata is
 * resolved through this context's Options on first access and kept for later reads.
 */
#nullable enable
namespace Taldenix.Agent.Host.Core.Session;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;
internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
    /// <summary>
    /// Resolves Project metadata from Options on the first read and stores it in _Project; later
    /// reads return the stored instance without asking Options again.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Projects.Project> Project { get { return _Project ?? (_Project = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Projects.Project>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Host.Core.Projects.Project))); } }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Permissions.DenyRule> Create_DenyRule(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options carry a converter for DenyRule, that converter's type info is used as
        // it is and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Permissions.DenyRule>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Permissions.DenyRule> jsonTypeInfo))
        {
            // The creator casts args[0] to ToolEffect? and args[1] to string, so these indexes
            // must stay in step with the Position values in DenyRuleCtorParamInit. ObjectCreator
            // is null, so instances come only from that constructor, which the attribute lookup
            // finds by exactly those two parameter types, public or not.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Permissions.DenyRule> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Permissions.DenyRule((global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>)args[0], (global::System.String)args[1]),
                PropertyMetadataInitializer = _ => DenyRulePropInit(options),
                ConstructorParameterMetadataInitializer = DenyRuleCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>), typeof(global::System.String) }, modifiers: null),
                SerializeHandler = DenyRuleSerializeHandler,
                PolymorphismOptions = new()
            };

            // Builds the final type info from the values above; the property and
            // constructor-parameter arrays are supplied through the initializer delegates rather
            // than passed in directly.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Permissions.DenyRule>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // Set after both branches, including the custom-converter one, so every returned info
        // names this context as its originating resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Returns the two serializable properties in a fixed order, Effect at index 0 and Match at
    /// index 1, each mapped to a lower-case JSON name.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DenyRulePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        // Converter is null, so Effect uses whatever converter the options resolve for
        // ToolEffect?. Writes during reading go through __set_DenyRule_Effect rather than a direct
        // property assignment.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Host.Core.Permissions.DenyRule)obj).Effect,
            Setter = static (obj, value) => __set_DenyRule_Effect(((global::Taldenix.Agent.Host.Core.Permissions.DenyRule)obj), value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Effect",
            JsonPropertyName = "effect",
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule).GetProperty("Effect", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>), types: System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

        // Match is declared string?, so JSON may carry null for it, while the attribute lookup
        // asks for a plain string return type.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String?>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Host.Core.Permissions.DenyRule)obj).Match,
            Setter = static (obj, value) => __set_DenyRule_Match(((global::Taldenix.Agent.Host.Core.Permissions.DenyRule)obj), value),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Match",
            JsonPropertyName = "match",
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Host.Core.Permissions.DenyRule).GetProperty("Match", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        return properties;
    }
    /// <summary>
    /// Writes a DenyRule straight to the writer without walking the property metadata: a null rule
    /// becomes a JSON null, otherwise an object with effect first and match second.
    /// </summary>
    private void DenyRuleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Host.Core.Permissions.DenyRule? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_effect);
        // Effect is written through the NullableToolEffect type info, so an absent effect becomes
        // null and a present one is written by whatever converter that metadata carries.
        JsonSerializer.Serialize(writer, value.Effect, NullableToolEffect);
        // WriteString emits a JSON null when Match is null, so the match key is written on every
        // non-null rule.
        writer.WriteString(PropName_match, value.Match);
        writer.WriteEndObject();
    }
    /// <summary>
    /// Positions 0 and 1 are the indexes the constructor creator reads from args, and the names
    /// pair each parameter with the Effect and Match properties when reading. Only Match declares a
    /// default, null, so an object with effect alone reaches the constructor as DenyRule(effect,
    /// null).
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DenyRuleCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            Name = "Effect",
            ParameterType = typeof(global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default(global::System.Nullable<global::Taldenix.Agent.Sdk.ToolEffect>),
            IsNullable = true
        }
        ,
        new()
        {
            Name = "Match",
            ParameterType = typeof(global::System.String),
            Position = 1,
            HasDefaultValue = true,
            DefaultValue = default(global::System.String),
            IsNullable = true
        }
        ,
    };

    /// <summary>
    /// Follows the same steps as Create_DenyRule for Project. A runtime converter wins; otherwise
    /// the nine-argument constructor builds instances, while ProjectPropInit, ProjectCtorParamInit
    /// and ProjectSerializeHandler supply the properties, parameter positions and write path.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Projects.Project> Create_Project(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Host.Core.Projects.Project>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Host.Core.Projects.Project> jsonTypeInfo))
        {
            // args[0] through args[8] are cast in the order Guid, string, string,
            // IReadOnlyList<string>, string, ModelSelection, bool, PermissionMode, long.
            // ProjectCtorParamInit positions must follow this same order, and the constructor
            // lookup requests the same nine types.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Host.Core.Projects.Project> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Host.Core.Projects.Project((global::System.Guid)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.Collections.Generic.IReadOnlyList<global::System.String>)args[3], (global::System.String)args[4], (global::Taldenix.Agent.Sdk.ModelSelection)args[5], (global::System.Boolean)args[6], (global::Taldenix.Agent.Sdk.PermissionMode)args[7], (global::System.Int64)args[8]),
                PropertyMetadataInitializer = _ => ProjectPropInit(options),
                ConstructorParameterMetadataInitializer = ProjectCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(global::Taldenix.Agent.Host.Core.Projects.Project).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::System.Guid), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), typeof(global::System.String), typeof(global::Taldenix.Agent.Sdk.ModelSelection), typeof(global::System.Boolean), typeof(global::Taldenix.Agent.Sdk.PermissionMode), typeof(global::System.Int64) }, modifiers: null),
                SerializeHandler = ProjectSerializeHandler,
                PolymorphismOptions = new()
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Host.Core.Projects.Project>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }

        // As with DenyRule, the resolver is set after either branch, so converter-backed and
        // object-built infos are both tied to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
