namespace Taldenix.Agent.Sdk;

/// <summary>
/// A live registration or subscription made by a plugin; disposing it takes the registration back.
/// </summary>
public interface IPluginRegistration : IAsyncDisposable
{
}
