using Taldenix.Inference.Connect.LLM.Providers;
using Microsoft.Extensions.DependencyInjection;

// -------------------------------------------------------
// AntigravityConnectProviderAttribute.cs - DI registration for the Antigravity Connect plugin
// -------------------------------------------------------
namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Module attribute for the Antigravity Connect plugin.
/// Registers the provider definition and the CLI-backed client.
/// </summary>
internal sealed class AntigravityConnectProviderAttribute : LlmConnectProviderAttribute
{
	/// <inheritdoc/>
	public override void RegisterServices(IServiceCollection services)
	{
		// The definition is registered as an already-built instance, so the container never
		// constructs it and every consumer gets the same object.
		services.AddSingleton<LlmProviderDefinition>(AntigravityDefinition.Value);
		services.AddSingleton<IAntigravityCliSessionProcessFactory, AntigravityCliSessionProcessFactory>();
		services.AddSingleton<IAntigravityCliRunner, AntigravityCliProcessRunner>();
		services.AddSingleton<AntigravityCliLlmClient>();
		// The client is a singleton, and this transient registration only forwards to it, so every
		// ILlmClient resolution gets that same instance rather than a new one.
		services.AddTransient<ILlmClient>(provider => provider.GetRequiredService<AntigravityCliLlmClient>());
		services.AddTransient<AntigravityAgentClient>();
		// Each ILlmAgentClient resolution creates a new AntigravityAgentClient, because the
		// concrete type is registered as transient.
		services.AddTransient<ILlmAgentClient>(provider => provider.GetRequiredService<AntigravityAgentClient>());
		services.AddSingleton<ILlmDataFolderUser, AntigravityDataFolderUser>();
	}
}
