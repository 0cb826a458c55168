using Taldenix.Inference.Connect.LLM.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Module attribute for the Claude subscription provider: the definition, the <c>claude</c> CLI
/// chat client and the agent client that hosts the CLI as a persistent session.
/// </summary>
internal sealed class ClaudeConnectProviderAttribute : LlmConnectProviderAttribute
{
    /// <inheritdoc/>
    public override void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<LlmProviderDefinition>(ClaudeDefinition.Value);
        services.AddSingleton<ClaudeCliExits>();
        services.AddSingleton<ClaudeRateLimitLog>();
        services.AddSingleton<IClaudeCliRunner, ClaudeCliProcessRunner>();
        services.AddSingleton<IClaudeCliSessionProcessFactory, ClaudeCliSessionProcessFactory>();
        services.AddSingleton<ClaudeCliLlmClient>();
        services.AddTransient<ILlmClient>(provider => provider.GetRequiredService<ClaudeCliLlmClient>());
        services.AddTransient<ILlmAgentClient, ClaudeAgentClient>();
    }
}
