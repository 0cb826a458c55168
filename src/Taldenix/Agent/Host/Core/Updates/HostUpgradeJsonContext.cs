using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Core.Updates;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
                             UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                             RespectNullableAnnotations = true,
                             RespectRequiredConstructorParameters = true,
                             Converters = [typeof(CamelCaseEnumConverter<HostUpgradeState>)])]
[JsonSerializable(typeof(HostUpgradeRecord))]
internal sealed partial class HostUpgradeJsonContext : JsonSerializerContext;
