/*
 * Supplies System.Text.Json metadata for ExecutionPolicy and FileRoot as members of the
 * SessionsJson serializer context. For ExecutionPolicy it describes seven properties with getters
 * and setters, a four-parameter constructor used when reading, and a direct write routine that
 * emits every property in a fixed order. For FileRoot it builds type metadata on request. If the
 * options carry a custom converter for FileRoot, that converter is used. Otherwise the metadata is
 * built around FileRoot's constructor that takes a string and a bool. Each type-info object it
 * returns records this context as its originating resolver.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Projects;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Core.Session;

internal sealed partial class SessionsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the per-property metadata for ExecutionPolicy from the given options. Array slots 0
    /// to 6 hold Mode, SandboxLevel, NetworkAllowed, WritableRoots, ReadableRoots,
    /// ManagedWritableRoots and WriteDeniedRoots, in that order.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ExecutionPolicyPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length 7 must match the number of slots filled below, or an unfilled slot stays null
        // in the returned array.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

        // Mode entry. A null Converter lets the options resolve the converter for PermissionMode.
        // A null JsonPropertyName means the JSON name comes from "Mode" after any naming policy in
        // the options is applied.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.PermissionMode>
        {
            // Each entry reads through the property getter, but writes go through a static
            // __set_ExecutionPolicy_ helper instead of assigning the property directly. The
            // attribute lookup runs reflection only when attribute data is requested, and it
            // matches on both name and return type.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).Mode,
            Setter = static (obj, value) => __set_ExecutionPolicy_Mode((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Mode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("Mode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Agent.Sdk.PermissionMode), types: [], modifiers: null),
        };
        // CreatePropertyInfo binds the descriptor to these options. Slot 0 must line up with the
        // write order used in ExecutionPolicySerializeHandler.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.PermissionMode>(options, info0);

        // SandboxLevel is built the same way as Mode, with its converter resolved from the options
        // for CommandSandboxLevel.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Agent.Sdk.CommandSandboxLevel>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).SandboxLevel,
            Setter = static (obj, value) => __set_ExecutionPolicy_SandboxLevel((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SandboxLevel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("SandboxLevel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Agent.Sdk.CommandSandboxLevel), types: [], modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Agent.Sdk.CommandSandboxLevel>(options, info1);

        // NetworkAllowed is a plain bool, so no nullability flags are needed here.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).NetworkAllowed,
            Setter = static (obj, value) => __set_ExecutionPolicy_NetworkAllowed((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NetworkAllowed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("NetworkAllowed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: [], modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).WritableRoots,
            Setter = static (obj, value) => __set_ExecutionPolicy_WritableRoots((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WritableRoots",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("WritableRoots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: [], modifiers: null),
        };
        // WritableRoots is kept as a local so its nullability flags can be set before it is stored
        // in slot 3.
        var property3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info3);
        // Marking get and set as non-nullable only has an effect when the options enable
        // nullable-annotation checks. With that on, a null list met while reading or writing makes
        // the serializer throw instead of passing the null through.
        property3.IsGetNullable = false;
        property3.IsSetNullable = false;
        properties[3] = property3;

        // ReadableRoots gets no nullability flags, unlike the other three root lists. A null value
        // for it is therefore accepted even when nullable-annotation checks are on.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).ReadableRoots,
            Setter = static (obj, value) => __set_ExecutionPolicy_ReadableRoots((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ReadableRoots",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("ReadableRoots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: [], modifiers: null),
        };
        // Stored straight into slot 4, with no nullability adjustment.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).ManagedWritableRoots,
            Setter = static (obj, value) => __set_ExecutionPolicy_ManagedWritableRoots((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ManagedWritableRoots",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("ManagedWritableRoots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: [], modifiers: null),
        };
        // ManagedWritableRoots is treated like WritableRoots: a null value is rejected only under
        // nullable-annotation checks.
        var property5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info5);
        property5.IsGetNullable = false;
        property5.IsSetNullable = false;
        properties[5] = property5;

        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj).WriteDeniedRoots,
            Setter = static (obj, value) => __set_ExecutionPolicy_WriteDeniedRoots((global::Taldenix.Agent.Sdk.ExecutionPolicy)obj, value!),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "WriteDeniedRoots",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.ExecutionPolicy).GetProperty("WriteDeniedRoots", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), types: [], modifiers: null),
        };
        // WriteDeniedRoots follows the same non-nullable handling and fills the last slot, index
        // 6.
        var property6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info6);
        property6.IsGetNullable = false;
        property6.IsSetNullable = false;
        properties[6] = property6;

        return properties;
    }

    /// <summary>
    /// Write path that emits ExecutionPolicy straight to the writer without going through
    /// per-property metadata. Property order here is Mode, SandboxLevel, NetworkAllowed, then the
    /// four root lists. The names come from the PropName_ constants, not from the naming policy in
    /// the options.
    /// </summary>
    private void ExecutionPolicySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Taldenix.Agent.Sdk.ExecutionPolicy? value)
    {
        // A null policy becomes a JSON null token instead of an object, so callers never see an
        // empty object for a missing policy.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_Mode);
        // The two enum-typed values are written through the context's PermissionMode and
        // CommandSandboxLevel type infos. Any enum converter registered for those types therefore
        // decides the output form.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, PermissionMode);
        writer.WritePropertyName(PropName_SandboxLevel);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.SandboxLevel, CommandSandboxLevel);
        // The bool needs no type info, so WriteBoolean writes the name and value in one call.
        writer.WriteBoolean(PropName_NetworkAllowed, value.NetworkAllowed);
        writer.WritePropertyName(PropName_WritableRoots);
        // Each root list is written by the shared IReadOnlyList<string> handler after its property
        // name. All four lists take the same path, in the same order as the metadata slots.
        IReadOnlyListStringSerializeHandler(writer, value.WritableRoots);
        writer.WritePropertyName(PropName_ReadableRoots);
        IReadOnlyListStringSerializeHandler(writer, value.ReadableRoots);
        writer.WritePropertyName(PropName_ManagedWritableRoots);
        IReadOnlyListStringSerializeHandler(writer, value.ManagedWritableRoots);
        writer.WritePropertyName(PropName_WriteDeniedRoots);
        IReadOnlyListStringSerializeHandler(writer, value.WriteDeniedRoots);
        // Closes the object opened above; every property name written in between must be followed
        // by exactly one value, or the writer state is invalid.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the ExecutionPolicy constructor used when reading JSON. Positions 0 to 3 are Mode,
    /// SandboxLevel, NetworkAllowed and WritableRoots. ReadableRoots, ManagedWritableRoots and
    /// WriteDeniedRoots are not constructor parameters, so when read back they are set through
    /// their setters after construction.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ExecutionPolicyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Parameters are matched to JSON properties by name. With HasDefaultValue false and no
            // matching JSON property, the serializer passes the type's default instead, for
            // example false for NetworkAllowed or null for WritableRoots.
            Name = "Mode",
            ParameterType = typeof(global::Taldenix.Agent.Sdk.PermissionMode),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "SandboxLevel",
            ParameterType = typeof(global::Taldenix.Agent.Sdk.CommandSandboxLevel),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "NetworkAllowed",
            ParameterType = typeof(bool),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "WritableRoots",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract for the given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.FileRoot> FileRoot => _FileRoot ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.FileRoot>)Options.GetTypeInfo(typeof(global::Taldenix.Agent.Sdk.FileRoot));

    /// <summary>
    /// Builds the FileRoot type info for the given options. The FileRoot property calls this once
    /// through Options.GetTypeInfo and caches the result in _FileRoot, so later reads skip this
    /// work.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.FileRoot> Create_FileRoot(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for FileRoot found in the options takes priority. In that case the object
        // metadata below is never built and only the resolver assignment runs.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Agent.Sdk.FileRoot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Agent.Sdk.FileRoot> jsonTypeInfo))
        {
            // Object metadata for FileRoot, used only when no custom converter applies.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Agent.Sdk.FileRoot>
            {
                // With no parameterless creator, reading always goes through the (string, bool)
                // constructor: args[0] is cast to string and args[1] to bool. Property metadata is
                // deferred until first needed, and it captures these options.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Agent.Sdk.FileRoot((global::System.String)args[0], (global::System.Boolean)args[1]),
                PropertyMetadataInitializer = _ => FileRootPropInit(options),
                ConstructorParameterMetadataInitializer = FileRootCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Agent.Sdk.FileRoot).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(global::System.String), typeof(global::System.Boolean)], modifiers: null),
                SerializeHandler = FileRootSerializeHandler,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            // CreateObjectInfo combines the constructor, property and serialize-handler pieces
            // into one type info tied to these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Agent.Sdk.FileRoot>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Runs on both branches, so a converter-backed type info is also marked as coming from
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
