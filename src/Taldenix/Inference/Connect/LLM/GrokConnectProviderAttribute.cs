/*
 * Registers the Grok provider's services: the Grok definition as a singleton, typed HTTP clients
 * for the responses client (with the generation timeout) and for the authenticator, and transient
 * ILlmClient, ILlmAgentClient and ILlmAuthenticator entries that forward to them.
 */
using Taldenix.Inference.Connect.LLM.Internal;
using Taldenix.Inference.Connect.LLM.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;

internal sealed class GrokConnectProviderAttribute : LlmConnectProviderAttribute
{
	public override void RegisterServices(IServiceCollection services)
	{
		services.AddSingleton(GrokDefinition.Value);
		services.AddInferenceHttpClient<GrokResponsesLlmClient>().ConfigureHttpClient(client => client.Timeout = ProviderHttp.GenerationTimeout);
		services.AddTransient<ILlmClient>(provider => provider.GetRequiredService<GrokResponsesLlmClient>());
		// The agent client wraps the same typed client resolved from the container, together with
		// LlmProviderService and LearnedModelContext.
		services.AddTransient<ILlmAgentClient>(provider => new ManagedLlmAgentClient<GrokResponsesLlmClient>(provider.GetRequiredService<GrokResponsesLlmClient>(), provider.GetRequiredService<LlmProviderService>(), provider.GetRequiredService<LearnedModelContext>()));
		services.AddInferenceHttpClient<GrokAuthenticator>();
		services.AddTransient<ILlmAuthenticator>(provider => provider.GetRequiredService<GrokAuthenticator>());
	}
}
