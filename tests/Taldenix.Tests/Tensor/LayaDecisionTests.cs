/*
 * Installs a decision-model pack from local files and checks how LayaDecisionInference handles it.
 * The first load is accepted and later reported as failed through EngineStatusChanged, with the
 * inner exception coming from ONNX Runtime because the model file is plain text. A second pack
 * that lists only CUDA is refused by LoadAsync itself with UnsupportedFeature.
 */
using System.Security.Cryptography;
using System.Text;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Tensor.Decision.Laya;
using Xunit;

namespace Taldenix.Tests.Tensor;

public sealed class LayaDecisionTests
{
    /// <summary>
    /// Writes the bytes under root and records their real length and lowercase hex SHA-256 with a
    /// file URI source, so the definition describes exactly the file written.
    /// </summary>
    private static TensorModelArtifactDefinition Artifact(string root, string role, string name, byte[] bytes)
    {
        string path = Path.Combine(root, name);
        File.WriteAllBytes(path, bytes);
        return new() { Role = role, RelativePath = name, Length = bytes.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Sources = [new Uri(path)] };
    }

    [Fact]
    public async Task LoadParsesTheTokenizerAndHandsTheModelToOnnxRuntime()
    {
        string root = Directory.CreateTempSubdirectory("taldenix-laya-").FullName;
        try
        {
            var definition = new TensorModelPackDefinition
            {
                Key = new("test/laya", "1"),
                Capability = TensorCapability.Decision,
                RuntimeArchitecture = TensorDecisionModels.LayaRuntimeArchitecture,
                License = "MIT",
                SupportedBackends = new HashSet<TensorBackendKind> { TensorBackendKind.Cpu },
                Artifacts =
                [
                    Artifact(root, "model", "model.onnx", Encoding.ASCII.GetBytes("this is not an ONNX protobuf")),
                    Artifact(root, "tokenizer", "tokenizer.json", Encoding.UTF8.GetBytes("""{"model":{"type":"BPE","vocab":{"a":0,"b":1,"ab":2,"<|endoftext|>":3},"merges":["a b"]}}""")),
                    Artifact(root, "agent-config", "rl_agent_config.json", Encoding.UTF8.GetBytes("""{"max_length":64,"max_head_length":16,"temperature":{"default":1.5,"2":0.5}}""")),
                ],
            };
            using var packs = new TensorModelPackManager(new TensorModelCatalog([definition]), Path.Combine(root, "store"));
            await packs.InstallAsync(definition.Key);
            await using var laya = new LayaDecisionInference(packs, TensorBackendKind.Cpu);
            await laya.StartAsync();

            // RunContinuationsAsynchronously keeps the awaiting test code from running inline
            // inside the engine's event handler when TrySetResult is called.
            var failed = new TaskCompletionSource<TensorEngineStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before LoadAsync so that a failure raised during loading
            // cannot be missed.
            laya.EngineStatusChanged += (_, status) => { if (status.State == TensorEngineState.Failed) failed.TrySetResult(status); };
            await laya.LoadAsync(definition.Key);
            var refused = Assert.IsType<InferenceException>((await failed.Task.WaitAsync(TimeSpan.FromSeconds(60))).Error);
            Assert.Equal("Microsoft.ML.OnnxRuntime", refused.InnerException!.GetType().Assembly.GetName().Name);

            // A pack whose backends the engine cannot run is refused before anything is loaded.
            var cuda = definition with { Key = new("test/laya", "2"), SupportedBackends = new HashSet<TensorBackendKind> { TensorBackendKind.Cuda } };
            // The pack manager for the CUDA-only pack keeps its own store under root and is never
            // installed into.
            using var other = new TensorModelPackManager(new TensorModelCatalog([cuda]), Path.Combine(root, "other"));
            await using var refusing = new LayaDecisionInference(other, TensorBackendKind.Cpu);
            // Unlike the first load, this refusal is thrown from LoadAsync rather than reported
            // through a status event.
            var unsupported = await Assert.ThrowsAsync<InferenceException>(() => refusing.LoadAsync(cuda.Key));
            Assert.Equal(InferenceFailureCode.UnsupportedFeature, unsupported.Code);
        }
        finally { Directory.Delete(root, true); }
    }
}
