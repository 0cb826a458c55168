using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Plugins.Views
{
    [JsonSerializable(typeof(PluginManagementViewState))]
    internal sealed partial class PluginManagementViewJson : JsonSerializerContext
    {
    }
}
