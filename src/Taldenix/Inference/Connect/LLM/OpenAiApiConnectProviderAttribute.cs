using Taldenix.Inference.Connect.LLM.Internal;

using Taldenix.Inference.Connect.LLM.Providers;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Wires the OpenAI-compatible API connect provider into the consuming app's service container.
/// </summary>
namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Only this client gets the generation timeout. The embedding client below is registered without
/// one.
/// </summary>
internal sealed class OpenAiApiConnectProviderAttribute : LlmConnectProviderAttribute
{
    public override void RegisterServices(IServiceCollection services)
    {
        // The catalog the app reads to list this connect provider and its setup steps.
        services.AddSingleton(OpenAiApiDefinition.Value);

        // The Responses client. Generation gets the longer timeout.
        services.AddInferenceHttpClient<OpenAiResponsesLlmClient>(null).ConfigureHttpClient(client =>
        {
            client.Timeout = ProviderHttp.GenerationTimeout;
        });

        // The client the app uses, and the agent client that runs its tool rounds on it.
        services.AddTransient<ILlmClient>(provider => provider.GetRequiredService<OpenAiResponsesLlmClient>());
        // ILlmClient and the agent client both resolve OpenAiResponsesLlmClient from the
        // container, so tool rounds run on a client with the same timeout as plain chat.
        services.AddTransient<ILlmAgentClient>(provider => new ManagedLlmAgentClient<OpenAiResponsesLlmClient>(
            provider.GetRequiredService<OpenAiResponsesLlmClient>(),
            provider.GetRequiredService<LlmProviderService>(),
            provider.GetRequiredService<LearnedModelContext>()));

        // The embedding client, on its own HTTP client.
        services.AddInferenceHttpClient<OpenAiEmbeddingClient>(null);
        services.AddTransient<ILlmEmbeddingClient>(provider => provider.GetRequiredService<OpenAiEmbeddingClient>());
    }
}
