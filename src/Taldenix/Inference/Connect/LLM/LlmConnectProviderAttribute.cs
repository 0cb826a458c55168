using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Marks an assembly whose provider module can be loaded when a persisted connection uses that transport.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public abstract class LlmConnectProviderAttribute : Attribute
{
    /// <summary>
    /// Registers the provider module's services.
    /// </summary>
    public abstract void RegisterServices(IServiceCollection services);

    /// <summary>
    /// Protected so only derived provider attributes can be created.
    /// </summary>
    protected LlmConnectProviderAttribute()
    {
    }
}
