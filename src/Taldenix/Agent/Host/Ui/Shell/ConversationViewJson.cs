using System.Text.Json.Serialization;
namespace Taldenix.Agent.Host.Ui.Shell
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Taldenix.Agent.Host.Ui.Shell.ConversationViewState))]
    internal sealed partial class ConversationViewJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
