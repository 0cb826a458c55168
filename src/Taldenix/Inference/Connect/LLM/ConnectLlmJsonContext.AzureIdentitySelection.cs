/*
 * Supplies System.Text.Json metadata for the Azure Entra settings of an LLM connection and for the
 * identity choices nested inside them, as part of a partial serializer context.
 * LlmAzureEntraConfiguration gets three required, non-defaulted members (Cloud, Audience,
 * Identity), described both as properties and as constructor parameters. Their setters are reached
 * through UnsafeAccessor externs, so the setters need not be publicly callable.
 * LlmAzureIdentitySelection is read and written polymorphically through a "type" discriminator
 * that picks one of five derived types. Each type-info property caches what Options.GetTypeInfo
 * returns, and each Create_ method sets this context as the originating resolver.
 */
#pragma warning disable CS0105
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;

namespace Taldenix.Inference.Connect.LLM;

internal sealed partial class ConnectLlmJsonContext : JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// The runtime binds this extern to the set_Cloud accessor by name, so the Setter lambda below
    /// can assign Cloud even when that setter is init-only or non-public. A rename of the property
    /// without updating Name breaks the binding when the accessor is first called.
    /// </summary>
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Cloud")]
    private static extern void __set_LlmAzureEntraConfiguration_Cloud(
        LlmAzureEntraConfiguration obj,
        LlmAzureCloud value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Audience")]
    private static extern void __set_LlmAzureEntraConfiguration_Audience(
        LlmAzureEntraConfiguration obj,
        LlmAzureTokenAudience value);

    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Identity")]
    private static extern void __set_LlmAzureEntraConfiguration_Identity(
        LlmAzureEntraConfiguration obj,
        LlmAzureIdentitySelection value);

    /// <summary>
    /// Builds the three property descriptors in a fixed order: Cloud at index 0, Audience at 1,
    /// Identity at 2. Every getter and setter casts the boxed object to LlmAzureEntraConfiguration,
    /// so these descriptors work only for that type.
    /// </summary>
    private static JsonPropertyInfo[] LlmAzureEntraConfigurationPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[3];
        properties[0] = JsonMetadataServices.CreatePropertyInfo<LlmAzureCloud>(
            options,
            new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmAzureEntraConfiguration),
                Converter = null,
                Getter = static (obj) => ((LlmAzureEntraConfiguration)obj).Cloud,
                Setter = static (obj, value) => __set_LlmAzureEntraConfiguration_Cloud((LlmAzureEntraConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cloud",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmAzureEntraConfiguration).GetProperty("Cloud", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(LlmAzureCloud), [], null)
            });
        // A JSON object without "Cloud" makes deserialization throw a JsonException instead of
        // leaving the default value.
        properties[0].IsRequired = true;
        properties[1] = JsonMetadataServices.CreatePropertyInfo<LlmAzureTokenAudience>(
            options,
            new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmAzureEntraConfiguration),
                Converter = null,
                Getter = static (obj) => ((LlmAzureEntraConfiguration)obj).Audience,
                Setter = static (obj, value) => __set_LlmAzureEntraConfiguration_Audience((LlmAzureEntraConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Audience",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmAzureEntraConfiguration).GetProperty("Audience", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(LlmAzureTokenAudience), [], null)
            });
        properties[1].IsRequired = true;
        properties[2] = JsonMetadataServices.CreatePropertyInfo<LlmAzureIdentitySelection>(
            options,
            new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LlmAzureEntraConfiguration),
                Converter = null,
                Getter = static (obj) => ((LlmAzureEntraConfiguration)obj).Identity,
                Setter = static (obj, value) => __set_LlmAzureEntraConfiguration_Identity((LlmAzureEntraConfiguration)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Identity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LlmAzureEntraConfiguration).GetProperty("Identity", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(LlmAzureIdentitySelection), [], null)
            });
        properties[2].IsRequired = true;
        // With nullable annotations respected by the options, a null Identity is rejected both
        // when writing and when reading, so consumers can rely on Identity being set.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Lists the constructor parameters in position order 0, 1, 2. None has a default value and
    /// none accepts null, so each of the three must come from the JSON.
    /// </summary>
    private static JsonParameterInfoValues[] LlmAzureEntraConfigurationCtorParamInit() =>
    [
        new()
        {
            // The parameter name matches the property name, which is how a JSON member such as
            // "Cloud" is bound to constructor argument 0.
            Name = "Cloud",
            ParameterType = typeof(LlmAzureCloud),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Audience",
            ParameterType = typeof(LlmAzureTokenAudience),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Identity",
            ParameterType = typeof(LlmAzureIdentitySelection),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    ];

    public JsonTypeInfo<LlmAzureIdentitySelection> LlmAzureIdentitySelection
    {
        // Resolved once through the options and then cached in the property's backing field. A
        // second read skips the lookup.
        get => field ??= (JsonTypeInfo<LlmAzureIdentitySelection>)Options.GetTypeInfo(typeof(LlmAzureIdentitySelection));
    }

    private JsonTypeInfo<LlmAzureIdentitySelection> Create_LlmAzureIdentitySelection(JsonSerializerOptions options)
    {
        // If the options register a converter for this type at runtime, that converter's type info
        // is used and the object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAzureIdentitySelection>(options, out JsonTypeInfo<LlmAzureIdentitySelection> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<LlmAzureIdentitySelection>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LlmAzureIdentitySelectionPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = null,
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions
                {
                    IgnoreUnrecognizedTypeDiscriminators = false,
                    TypeDiscriminatorPropertyName = "type",
                    UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization,
                    DerivedTypes =
                {
                    new JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalSecret), "client-secret"),
                    new JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate), "client-certificate"),
                    new JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.WorkloadIdentity), "workload"),
                    new JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.SystemAssignedManagedIdentity), "system-managed"),
                    new JsonDerivedType(typeof(global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.UserAssignedManagedIdentity), "user-managed"),
                },
                },
                TypeClassifierFactory = null,
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // JSON members that match no property make deserialization throw a JsonException
            // rather than being silently dropped.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }
        // Set on both paths, including when a runtime custom converter supplied the type info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] LlmAzureIdentitySelectionPropInit(JsonSerializerOptions options)
    {
        // The base type contributes no serialized members of its own. Every member comes from the
        // derived type that the discriminator selects.
        JsonPropertyInfo[] properties = [];
        return properties;
    }

    public JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalCertificate> ServicePrincipalCertificate
    {
        get => field ??= (JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalCertificate>)Options.GetTypeInfo(typeof(LlmAzureIdentitySelection.ServicePrincipalCertificate));
    }

    private JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalCertificate> Create_ServicePrincipalCertificate(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<LlmAzureIdentitySelection.ServicePrincipalCertificate>(options, out JsonTypeInfo<LlmAzureIdentitySelection.ServicePrincipalCertificate> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<LlmAzureIdentitySelection.ServicePrincipalCertificate>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static (object[] args) => new LlmAzureIdentitySelection.ServicePrincipalCertificate((string)args[0], (string)args[1]),
                PropertyMetadataInitializer = _ => ServicePrincipalCertificatePropInit(options),
                ConstructorParameterMetadataInitializer = ServicePrincipalCertificateCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(LlmAzureIdentitySelection.ServicePrincipalCertificate).GetConstructor(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(string), typeof(string)], null),
                SerializeHandler = null,
                PolymorphismOptions = new JsonPolymorphismOptions(),
                TypeClassifierFactory = null,
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Taldenix.Inference.Connect.LLM.LlmAzureIdentitySelection.ServicePrincipalCertificate>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
            // Unknown members in a certificate object make deserialization fail, the same as for
            // the base type.
            jsonTypeInfo.UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
