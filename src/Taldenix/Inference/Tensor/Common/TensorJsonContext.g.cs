#nullable enable
#pragma warning disable CS0618 // JsonSerializerOptions.TypeInfoResolver is obsolete if reflection-based serialization is disabled

namespace Taldenix.Inference.Tensor.Common
{
    internal sealed partial class TensorJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TensorBackendAvailabilityPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] props = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];
            props[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).OperationId,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OperationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("OperationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).ImplementationId,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ImplementationId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("ImplementationId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[1].IsGetNullable = false;
            props[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).RequestedBackend,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RequestedBackend",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("RequestedBackend", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).State,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).IsAvailable,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsAvailable",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("IsAvailable", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).Reason,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[5].IsGetNullable = false;
            props[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).ObservedAt,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("ObservedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).TargetRid,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TargetRid",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("TargetRid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[7].IsGetNullable = false;
            props[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorBackendKind?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).ActualBackend,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ActualBackend",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("ActualBackend", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind?), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).TensorSharpBuild,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TensorSharpBuild",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("TensorSharpBuild", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).LoadedCandidateId,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LoadedCandidateId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("LoadedCandidateId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).IsInitialized,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsInitialized",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("IsInitialized", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).DetectedDeviceCapabilities,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DetectedDeviceCapabilities",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("DetectedDeviceCapabilities", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[12].IsGetNullable = false;
            props[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).CandidatePresence,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CandidatePresence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("CandidatePresence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence>), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[13].IsGetNullable = false;
            props[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability),
                Converter = null,
                Getter = static obj => ((global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability)obj).CandidateDiagnostics,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CandidateDiagnostics",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailability).GetProperty("CandidateDiagnostics", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>), global::System.Array.Empty<global::System.Type>(), null),
            });
            props[14].IsGetNullable = false;
            return props;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TensorBackendAvailabilityCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "operationId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "implementationId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "requestedBackend",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "state",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "reason",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "observedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "targetRid",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "actualBackend",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendKind?),
                Position = 7,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "tensorSharpBuild",
                ParameterType = typeof(global::Taldenix.Inference.Tensor.Common.TensorSharpBuildIdentity),
                Position = 8,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "loadedCandidateId",
                ParameterType = typeof(string),
                Position = 9,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "isInitialized",
                ParameterType = typeof(bool?),
                Position = 10,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "detectedDeviceCapabilities",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendDeviceCapability>),
                Position = 11,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "candidatePresence",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorNativeCandidatePresence>),
                Position = 12,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "candidateDiagnostics",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::Taldenix.Inference.Tensor.Common.TensorBackendCandidateDiagnostic>),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState> TensorBackendAvailabilityState
        => _TensorBackendAvailabilityState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState>)Options.GetTypeInfo(typeof(global::Taldenix.Inference.Tensor.Common.TensorBackendAvailabilityState));
    }
}
#pragma warning restore CS0618
