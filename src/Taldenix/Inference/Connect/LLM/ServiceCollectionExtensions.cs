using Taldenix.Inference.Connect.LLM.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// Registers LLM provider connectivity in a composing application's dependency-injection container.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers LlmConnect with the default inference SDK pipeline.
    /// </summary>
    public static IServiceCollection AddLlmConnect(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The catalog, learned-model context, caches and usage observations are singletons, so
        // every scope sees the same state.
        services.AddSingleton<LlmProviderCatalog>();
        services.AddSingleton<LearnedModelContext>();
        // This resolves to the concrete LearnedModelContext singleton, so both registrations share
        // one instance and do not create two.
        services.AddSingleton<ILlmLearnedModelFacts>(provider => provider.GetRequiredService<LearnedModelContext>());
        services.AddLogging();
        services.AddSingleton<LlmModelListCache>();
        services.AddSingleton<LlmAccountUsageObservations>();
        // Scoped factories resolve ILlmConnectionSource when called, so the composing application
        // must register it; these services fail to resolve without it.
        services.AddScoped(provider => new LlmConnectionAccess(
            provider.GetRequiredService<ILlmConnectionSource>(),
            provider.GetServices<ILlmAuthenticator>(),
            provider.GetServices<ILlmClient>()));
        // LlmProviderService takes the scoped LlmConnectionAccess, so both share one
        // connection-access instance within a scope.
        services.AddScoped(provider => new LlmProviderService(
            provider.GetRequiredService<ILlmConnectionSource>(),
            provider.GetServices<ILlmClient>(),
            provider.GetServices<ILlmAuthenticator>(),
            provider.GetServices<ILlmSetupEnvironment>(),
            provider.GetRequiredService<LlmModelListCache>(),
            provider.GetRequiredService<LlmAccountUsageObservations>(),
            provider.GetRequiredService<LlmConnectionAccess>()));
        // The agent service wraps the scoped LlmProviderService from the same scope, not a
        // separate one.
        services.AddScoped(provider => new LlmAgentProviderService(
            provider.GetRequiredService<ILlmConnectionSource>(),
            provider.GetServices<ILlmAgentClient>(),
            provider.GetRequiredService<LlmProviderService>(),
            provider.GetRequiredService<LlmAccountUsageObservations>()));
        services.AddScoped(provider => new LlmEmbeddingProviderService(
            provider.GetRequiredService<ILlmConnectionSource>(),
            provider.GetServices<ILlmEmbeddingClient>(),
            provider.GetServices<ILlmAuthenticator>(),
            provider.GetRequiredService<LlmConnectionAccess>()));
        LlmConnectDiscovery.RegisterServices(services);
        return services;
    }

    /// <summary>
    /// Registers the inference-owned default HTTP pipeline and then applies caller-owned outbound
    /// HTTP policy so redaction cannot be replaced by construction order.
    /// </summary>
    /// <param name="services">SDK service collection.</param>
    /// <param name="configureHttp">Application outbound HTTP retry, timeout, bulkhead, or redaction policy.</param>
    public static IServiceCollection AddLlmConnect(this IServiceCollection services, Action<InferenceHttpPipelineOptions> configureHttp)
    {
        // The HTTP pipelines are configured before the default registration runs. This overload
        // therefore never reaches the null check on services itself and relies on
        // ConfigureInferenceHttpPipelines to make it.
        services.ConfigureInferenceHttpPipelines(configureHttp);
        return services.AddLlmConnect();
    }

    /// <summary>
    /// Replaces one or more inference endpoint HTTP pipelines with the supplied policy while
    /// independently registering deterministic outbound redaction. The policy cannot remove,
    /// bypass, or reinsert the sensitive-data handler.
    /// </summary>
    /// <param name="services">Service collection being configured.</param>
    /// <param name="configureHttp">Provider-aware HTTP policy mutation.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection ConfigureInferenceHttpPipelines(
        this IServiceCollection services,
        Action<InferenceHttpPipelineOptions> configureHttp)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureHttp);

        // The SDK registration runs before the caller's callback, so the options are applied over
        // the default pipeline and the redaction handler is already in place.
        var configuration = LLM.Internal.SdkHttpRegistration.Register(services);
        var options = new InferenceHttpPipelineOptions();
        configureHttp(options);
        options.Apply(services, configuration);
        return services;
    }
}
