/*
 * Registers the in-process Qwen tensor provider with setup. The static Definition describes the
 * provider. CreateSettingsManager builds a TensorSettingsManager around it, giving its backend
 * probe and its model resolver the same GGML runtime owner.
 */
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Ggml;

namespace Taldenix.Inference.Tensor.LLM.Qwen;

using Taldenix.Inference.Tensor.Common;

public static class QwenSetup
{
    /// <summary>
    /// The icon is loaded from an embedded resource in this assembly, and the provider is grouped
    /// under this computer.
    /// </summary>
    public static InferenceSetupDefinition Definition { get; } = new(
        new InferenceImplementationDescriptor("taldenix.tensor.qwen", "Taldenix Tensor Qwen", InferenceImplementationKind.Tensor, [InferenceTask.TextGeneration]),
        "In-process Qwen text inference with explicitly installed weights and a host-owned resident model.",
        0, true, InferenceSupport.Supported, InferenceSupport.Supported)
    {
        Icon = SetupIcons.FromResource(typeof(QwenSetup).Assembly, "Icons/qwen.svg"),
        Group = SetupProviderGroup.ThisComputer,
    };

    public static TensorSettingsManager CreateSettingsManager(ISetupCommitTarget<TensorSetupChanges> target,
        ITensorModelPackManager packs, ITensorModelList models, ITensorLlmInference? instance = null, ITensorModelSource? source = null, ITensorArtifactReader? reader = null,
        ITensorBackendProbe? backendProbe = null, GgmlRuntimeOwner? runtimeOwner = null)
    {
        // Without an explicit owner, the shared instance from GetOrCreate is used. A supplied
        // probe replaces the default QwenBackendProbe, while source and reader pass to the
        // resolver even when null.
        var owner = runtimeOwner ?? GgmlRuntimeOwner.GetOrCreate();
        return new TensorSettingsManager(Definition, target, models, packs, instance, backendProbe ?? new QwenBackendProbe(owner), new QwenModelResolver(source, reader, owner));
    }
}
