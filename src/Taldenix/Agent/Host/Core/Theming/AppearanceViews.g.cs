using System.Text.Json.Serialization;

namespace Taldenix.Agent.Host.Core.Theming;

[JsonSerializable(typeof(AppearanceViewState))]
internal sealed partial class AppearanceViewJson : JsonSerializerContext
{
}
