namespace Taldenix.Inference.Connect.LLM
{
    /// <summary>
    /// Source-generated context for all ConnectLlm Json serialization.
    /// </summary>
    internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Cached lazily by the public property below, so GetTypeInfo runs at most once per context
        /// instance unless two threads race on the first access, in which case either result is
        /// kept.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest>? _LlmAgentTerminalCreateRequest;

        /// <summary>
        /// Builds metadata for both snapshot properties in a fixed order; index 0 is AttemptId and
        /// index 1 is Disposition, and the array size of 2 must match the number of entries filled.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentStagedStateSnapshotPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot)obj).AttemptId,
                Setter = static (obj, value) => __set_LlmAgentStagedStateSnapshot_AttemptId((global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AttemptId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot).GetProperty("AttemptId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marking the property required makes deserialization fail when "AttemptId" is absent
            // from the JSON, instead of leaving Guid.Empty in place.
            properties[0].IsRequired = true;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot)obj).Disposition,
                Setter = static (obj, value) => __set_LlmAgentStagedStateSnapshot_Disposition((global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Disposition",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot).GetProperty("Disposition", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Required as well, so a payload missing "Disposition" fails instead of silently
            // taking the enum's default value.
            properties[1].IsRequired = true;

            return properties;
        }

        /// <summary>
        /// UnsafeAccessor binds to the property's setter by its compiled name "set_AttemptId", so
        /// the private setter can be invoked without reflection; renaming the property breaks this
        /// binding at runtime rather than at compile time.
        /// </summary>
        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_AttemptId")]
        private static extern void __set_LlmAgentStagedStateSnapshot_AttemptId(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot obj, global::System.Guid value);

        [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Disposition")]
        private static extern void __set_LlmAgentStagedStateSnapshot_Disposition(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateSnapshot obj, global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition value);

        /// <summary>
        /// Positions 0 and 1 must line up with the order of the matching property entries, and
        /// names are matched to JSON properties; with no default values, both must come from the
        /// payload.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentStagedStateSnapshotCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "AttemptId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Disposition",
                ParameterType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentStagedStateDisposition),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest> LlmAgentTerminalCreateRequest => _LlmAgentTerminalCreateRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest));

        /// <summary>
        /// Builds the contract for terminal requests, which have no parameterless creator and are
        /// always constructed through their six-argument constructor.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest> Create_LlmAgentTerminalCreateRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at runtime in the options takes precedence; the metadata
            // below is only built when no such converter is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest((global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope)args[0], (string)args[1], (global::System.Collections.Generic.IReadOnlyList<string>)args[2], (global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>)args[3], (string)args[4], (global::System.Nullable<ulong>)args[5]),
                    PropertyMetadataInitializer = _ => LlmAgentTerminalCreateRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LlmAgentTerminalCreateRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentCallbackScope), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<string>), typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Connect.LLM.LlmAgentEnvironmentVariable>), typeof(string), typeof(global::System.Nullable<ulong>)}, null),
                    SerializeHandler = null,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentTerminalCreateRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                // Any JSON member that does not map to a known property throws during
                // deserialization rather than being ignored.
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            // Recording this context as the originating resolver ties the type info, including one
            // produced by a runtime converter, back to the context that created it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
