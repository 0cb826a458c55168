using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Ui.Shell
{
    [JsonSerializable(typeof(NavigationViewState))]
    internal sealed partial class NavigationViewJson : JsonSerializerContext
    {
    }
}
