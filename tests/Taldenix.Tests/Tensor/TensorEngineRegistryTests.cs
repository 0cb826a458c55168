/*
 * Builds a service provider with the tensor engines registered twice and checks that
 * TensorEngineRegistry lists each engine implementation once. It also checks that the registry
 * groups engines by inference task, resolves providers by id and rejects an undefined task value.
 */
using Microsoft.Extensions.DependencyInjection;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Registry;
using Xunit;

namespace Taldenix.Tests.Tensor;

public sealed class TensorEngineRegistryTests
{
    [Fact]
    public async Task AddTensorEnginesRegistersEveryEngineOnceByTask()
    {
        var services = new ServiceCollection().AddTensorEngines(runtime: null);
        // A second registration call must not add duplicate definitions, which the exact six-id
        // list below checks.
        services.AddTensorEngines();
        await using var provider = services.BuildServiceProvider();
        var registry = provider.GetRequiredService<TensorEngineRegistry>();

        Assert.Equal(
            ["taldenix.tensor.embedding", "taldenix.tensor.embedding.gemma", "taldenix.tensor.laya", "taldenix.tensor.qwen", "taldenix.tensor.supra2-img", "taldenix.tensor.whisper"],
            registry.Definitions.Select(definition => definition.Setup.Implementation.Id).Order(StringComparer.Ordinal));
        Assert.Equal(["taldenix.tensor.whisper"], registry.GetDefinitions(InferenceTask.SpeechTranscription).Select(d => d.Setup.Implementation.Id));
        Assert.Equal(2, registry.GetDefinitions(InferenceTask.Embedding).Count);
        Assert.Empty(registry.GetDefinitions(InferenceTask.VideoGeneration));
        Assert.True(registry.TryGetProvider("taldenix.tensor.laya", out var laya));
        Assert.IsAssignableFrom<ITensorEngineProvider>(laya);
        Assert.False(registry.TryGetProvider("taldenix.tensor.unknown", out _));
        // An undefined enum value throws, whereas a defined task with no engines returns an empty
        // list.
        Assert.Throws<ArgumentOutOfRangeException>(() => registry.GetDefinitions((InferenceTask)999));
    }
}
