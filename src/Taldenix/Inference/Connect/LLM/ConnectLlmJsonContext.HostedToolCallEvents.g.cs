namespace Taldenix.Inference.Connect.LLM;

internal sealed partial class ConnectLlmJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent> _LlmAgentHostedToolCallProgressEvent;

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolCall> LlmHostedToolCall { get; }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolPhase> LlmHostedToolPhase { get; }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent> LlmAgentHostedToolCallCompletedEvent { get; }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent> LlmAgentHostedToolCallProgressEvent
    {
        get => _LlmAgentHostedToolCallProgressEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent> Create_LlmAgentHostedToolCallProgressEvent(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent(
                    (string)args[0],
                    (string)args[1],
                    (string)args[2],
                    (string)args[3],
                    (global::Taldenix.Inference.Common.LLM.LlmHostedToolPhase)args[4]),
                PropertyMetadataInitializer = _ => LlmAgentHostedToolCallProgressEventPropInit(options),
                ConstructorParameterMetadataInitializer = LlmAgentHostedToolCallProgressEventCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolPhase) }, modifiers: null),
                SerializeHandler = null,
                PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallProgressEvent>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LlmAgentHostedToolCallCompletedEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj).TurnId,
            Setter = static (obj, value) => __set_LlmAgentHostedToolCallCompletedEvent_TurnId_0((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TurnId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent).GetProperty("TurnId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj).RequestId,
            Setter = static (obj, value) => __set_LlmAgentHostedToolCallCompletedEvent_RequestId((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RequestId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent).GetProperty("RequestId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsRequired = true;
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedToolCall> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Common.LLM.LlmHostedToolCall>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj).Call,
            Setter = static (obj, value) => __set_LlmAgentHostedToolCallCompletedEvent_Call((global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Call",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent).GetProperty("Call", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolCall), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Taldenix.Inference.Common.LLM.LlmHostedToolCall>(options, info2);
        properties[2].IsRequired = true;
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentEvent)obj).ThreadId,
            Setter = static (obj, value) => __set_LlmAgentHostedToolCallCompletedEvent_ThreadId((global::Taldenix.Inference.Connect.LLM.LlmAgentEvent)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ThreadId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent).GetProperty("ThreadId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = true,
            DeclaringType = typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent),
            Converter = null,
            Getter = static obj => ((global::Taldenix.Inference.Connect.LLM.LlmAgentEvent)obj).TurnId,
            Setter = static (obj, value) => __set_LlmAgentHostedToolCallCompletedEvent_TurnId_4((global::Taldenix.Inference.Connect.LLM.LlmAgentEvent)obj, value),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TurnId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent).GetProperty("TurnId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

        return properties;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LlmAgentHostedToolCallCompletedEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
    new()
    {
    Name = "ThreadId",
    ParameterType = typeof(string),
    Position = 0,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
    },
    new()
    {
    Name = "TurnId",
    ParameterType = typeof(string),
    Position = 1,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
    },
    new()
    {
    Name = "RequestId",
    ParameterType = typeof(string),
    Position = 2,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
    },
    new()
    {
    Name = "Call",
    ParameterType = typeof(global::Taldenix.Inference.Common.LLM.LlmHostedToolCall),
    Position = 3,
    HasDefaultValue = false,
    DefaultValue = null,
    IsNullable = false,
    },
    };
    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_TurnId")]
    private static extern void __set_LlmAgentHostedToolCallCompletedEvent_TurnId_0(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent obj, string value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_RequestId")]
    private static extern void __set_LlmAgentHostedToolCallCompletedEvent_RequestId(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent obj, string value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_Call")]
    private static extern void __set_LlmAgentHostedToolCallCompletedEvent_Call(global::Taldenix.Inference.Connect.LLM.LlmAgentHostedToolCallCompletedEvent obj, global::Taldenix.Inference.Common.LLM.LlmHostedToolCall value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_ThreadId")]
    private static extern void __set_LlmAgentHostedToolCallCompletedEvent_ThreadId(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent obj, string value);

    [global::System.Runtime.CompilerServices.UnsafeAccessor(global::System.Runtime.CompilerServices.UnsafeAccessorKind.Method, Name = "set_TurnId")]
    private static extern void __set_LlmAgentHostedToolCallCompletedEvent_TurnId_4(global::Taldenix.Inference.Connect.LLM.LlmAgentEvent obj, string value);
}
