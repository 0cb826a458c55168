/*
 * Registers the tensor inference engines with dependency injection: an optional runtime plan, a
 * shared GgmlRuntimeOwner built from that plan, six engine providers and the registry that indexes
 * them. A supplied plan is checked against any plan or owner instance already registered before it
 * is added, and the Qwen and embedding providers receive the same owner singleton.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Decision.Laya;
using Taldenix.Inference.Tensor.Embedding;
using Taldenix.Inference.Tensor.Embedding.Gemma;
using Taldenix.Inference.Tensor.Image.Supra;
using Taldenix.Inference.Tensor.LLM.Qwen;
using Taldenix.Inference.Tensor.STT.Whisper;
using Taldenix.Inference.Tensor.Ggml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Taldenix.Inference.Tensor.Registry;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTensorEngines(
        this IServiceCollection services,
        TensorRuntimePlan? runtime = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (runtime is not null)
        {
            // The caller's plan is rebuilt from its three parts, and this new object is the one
            // compared, validated and registered.
            var normalizedPlan = new TensorRuntimePlan(
                runtime.Build,
                runtime.TargetRid,
                runtime.Candidates);
            // Only a plan registered as an instance is compared, using SamePlan; an equal plan
            // passes here, and the TryAddSingleton below then adds nothing.
            if (services.LastOrDefault(descriptor =>
                descriptor.ServiceType == typeof(TensorRuntimePlan))?.ImplementationInstance
                is TensorRuntimePlan existingPlan &&
                !GgmlRuntimeOwner.SamePlan(existingPlan, normalizedPlan))
            {
                throw new ArgumentException(
                    "The registry already declares a different runtime plan.",
                    nameof(runtime));
            }
            GgmlRuntimeOwner.ValidateGenerationPlan(normalizedPlan);
            // A GgmlRuntimeOwner instance registered earlier would take precedence over the
            // factory below, so its plan has to match the one being declared.
            if (services.LastOrDefault(descriptor =>
                descriptor.ServiceType == typeof(GgmlRuntimeOwner))?.ImplementationInstance
                is GgmlRuntimeOwner existingOwner &&
                !GgmlRuntimeOwner.SamePlan(existingOwner.Plan, normalizedPlan))
            {
                throw new ArgumentException(
                    "The caller-supplied runtime owner has a different plan.",
                    nameof(runtime));
            }
            services.TryAddSingleton(normalizedPlan);
        }
        // When no plan is registered, GetService returns null, and GetOrCreate receives that null.
        services.TryAddSingleton(provider =>
            GgmlRuntimeOwner.GetOrCreate(provider.GetService<TensorRuntimePlan>()));

        // TryAddEnumerable skips a provider whose implementation type is already registered, so
        // calling this method again lists each engine only once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, QwenEngineProvider>(
            provider => new QwenEngineProvider(provider.GetRequiredService<GgmlRuntimeOwner>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, SupraEngineProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, LayaEngineProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, WhisperEngineProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, EmbeddingEngineProvider>(
            provider => new EmbeddingEngineProvider(
                provider.GetRequiredService<GgmlRuntimeOwner>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITensorEngineProvider, GemmaEmbeddingEngineProvider>());
        services.TryAddSingleton<TensorEngineRegistry>();
        return services;
    }
}
