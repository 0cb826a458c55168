using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Taldenix.Agent.Host.Hosting;

/// <summary>
/// Source-generated <see cref="System.Text.Json"/> context for the host installer's own state:
/// the swap and rollback records, with camelCase property names.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(HostSwapRecord))]
[JsonSerializable(typeof(HostRollbackRecord))]
internal sealed partial class HostInstallJson : JsonSerializerContext, IJsonTypeInfoResolver
{
}
