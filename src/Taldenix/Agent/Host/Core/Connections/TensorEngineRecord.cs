using System.Text.Json;

namespace Taldenix.Agent.Host.Core.Connections;

/// <summary>Configuration and definition of the embedded tensor engine.</summary>
public sealed record TensorEngineRecord(JsonElement Configuration, JsonElement Definition)
{
    /// <summary>Provider id identifying the embedded tensor engine.</summary>
    public const string ProviderId = "tensor-engine";
}
