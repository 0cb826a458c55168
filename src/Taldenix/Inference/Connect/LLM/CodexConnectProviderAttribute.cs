/*
 * Registers the Codex provider with dependency injection. It adds a singleton provider definition
 * and registers the Codex LLM client and authenticator through AddInferenceHttpClient. It then
 * maps ILlmClient, ILlmAgentClient and ILlmAuthenticator to transient factories that resolve those
 * concrete types from the container.
 */
using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;


internal sealed class CodexConnectProviderAttribute : LlmConnectProviderAttribute
{
    public override void RegisterServices(IServiceCollection services)
    {
        _ = services.AddSingleton<LlmProviderDefinition>(Taldenix.Inference.Connect.LLM.Providers.CodexDefinition.Value).AddInferenceHttpClient<Taldenix.Inference.Connect.LLM.Providers.OpenAiCodexLlmClient>().Services
        .AddTransient<ILlmClient>(static provider => provider.GetRequiredService<Taldenix.Inference.Connect.LLM.Providers.OpenAiCodexLlmClient>())
        .AddTransient<ILlmAgentClient>(static provider => new ManagedLlmAgentClient<Taldenix.Inference.Connect.LLM.Providers.OpenAiCodexLlmClient>(provider.GetRequiredService<Taldenix.Inference.Connect.LLM.Providers.OpenAiCodexLlmClient>(), provider.GetRequiredService<LlmProviderService>(), provider.GetRequiredService<Taldenix.Inference.Connect.LLM.Internal.LearnedModelContext>()))
        .AddInferenceHttpClient<Taldenix.Inference.Connect.LLM.Providers.CodexAuthenticator>().Services
            .AddTransient<ILlmAuthenticator>(static provider => provider.GetRequiredService<Taldenix.Inference.Connect.LLM.Providers.CodexAuthenticator>());
    }
}
