using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Registers the provider for the inference this application runs itself. It carries
/// no credentials or network endpoint; the host supplies the engine.
/// </summary>
internal sealed class SelfHostConnectProviderAttribute : LlmConnectProviderAttribute
{
    public override void RegisterServices(IServiceCollection services)
    {
        // The definition is one shared instance, so every consumer sees the same setup steps.
        services.AddSingleton(SelfHostDefinition.Value);
        services.AddTransient<SelfHostLlmClient>();
        // ILlmClient resolves through the concrete registration, so it and the agent client each
        // get a fresh SelfHostLlmClient per resolution.
        services.AddTransient<ILlmClient>(provider => provider.GetRequiredService<SelfHostLlmClient>());
        // The agent client wraps its own SelfHostLlmClient instance, built with the provider
        // service and learned model context from the container.
        services.AddTransient<ILlmAgentClient>(provider => new ManagedLlmAgentClient<SelfHostLlmClient>(
            provider.GetRequiredService<SelfHostLlmClient>(),
            provider.GetRequiredService<LlmProviderService>(),
            provider.GetRequiredService<LearnedModelContext>()));
        services.AddTransient<ILlmEmbeddingClient, SelfHostEmbeddingClient>();
    }
}
