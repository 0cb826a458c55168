/*
 * Defines a built-in EmbeddingGemma ONNX model pack whose five artifacts are pinned to one Hugging
 * Face repository revision, each with a size and SHA-256. It also checks whether another pack
 * definition is compatible with that pack, and derives a fingerprint from fixed prompt and
 * preprocessing strings plus the artifact hashes. The engine provider lists the built-in pack,
 * filters installed packs through Accepts, which calls Validate, and creates
 * GemmaEmbeddingInference instances. The backend probe only checks that ONNX Runtime session
 * options for CPU or WebGPU can be created, without loading the model.
 */
using System.Collections.Frozen;
using Microsoft.ML.OnnxRuntime;
using Taldenix.Inference.Tensor.Common;
namespace Taldenix.Inference.Tensor.Embedding.Gemma;
public static class GemmaEmbeddingModels {
 public const string Repository="onnx-community/embeddinggemma-2-ONNX";
 public const string Revision="daa72c51243991dfcaf9f9137d2c573d8f7790c0";
 internal const string Architecture="embeddinggemma2-onnx";
 internal const int MaximumTokens=8192;
 internal const int Dimensions=768;
 /// <summary>
 /// Every artifact built here gets provenance and a single download URI that both point at the
 /// given source path under the pinned Revision of Repository.
 /// </summary>
 private static TensorModelArtifactDefinition Artifact(string role,string path,string source,long length,string hash)=>new(){Role=role,RelativePath=path,Length=length,Sha256=hash,Provenance=new(new("https://huggingface.co/"),Repository,Revision,source,"Apache-2.0"),Sources=Array.AsReadOnly(new Uri[]{new($"https://huggingface.co/{Repository}/resolve/{Revision}/{source}")})};
 /// <summary>
 /// Validate requires a pack's backends to be a subset of this set, and the probe reports any other
 /// resolved backend as Unsupported.
 /// </summary>
 internal static readonly IReadOnlySet<TensorBackendKind> Backends=new[]{TensorBackendKind.Cpu,TensorBackendKind.WebGpu}.ToFrozenSet();
 internal static readonly IReadOnlySet<Taldenix.Inference.Common.Embedding.EmbeddingModality> Modalities=new[]{Taldenix.Inference.Common.Embedding.EmbeddingModality.Text,Taldenix.Inference.Common.Embedding.EmbeddingModality.Image}.ToFrozenSet();
 /// <summary>
 /// Roles pair each graph file with its external weights file ("model" with "model-data", "vision"
 /// with "vision-data"), plus the tokenizer. Validate uses these role and path pairs as the
 /// required layout for any compatible pack.
 /// </summary>
 public static TensorModelPackDefinition EmbeddingGemma2 { get; } = new() {
  Key=new("google/embeddinggemma-2-onnx-fp32",Revision),
  Capability=TensorCapability.Embedding,
  RuntimeArchitecture=Architecture,
  License="Apache-2.0",
  ProjectUri=new("https://huggingface.co/onnx-community/embeddinggemma-2-ONNX"),
  SupportedBackends=Backends,
  Artifacts=Array.AsReadOnly(new[]{Artifact("model","model.onnx","onnx/model.onnx",421_421L,"bc47de15f81208a5c99e5ab10f746d5e33b51ea228b7dc0bef9c133a94f1c1c3"),Artifact("model-data","model.onnx_data","onnx/model.onnx_data",1_084_170_240L,"9fd452bfc6916e5a92f080f8dada35598ca4512b21c65897d4c5974d5f9630a2"),Artifact("vision","vision_encoder.onnx","onnx/vision_encoder.onnx",121_253L,"a3fb44f8b5b152cfee6afe16e2cd69e774b7e1d3b822d1db1190ddf7b08b575e"),Artifact("vision-data","vision_encoder.onnx_data","onnx/vision_encoder.onnx_data",671_026_176L,"ca8d28c99feb8129618f141978a27adae25090e0dadb68a30c235e191c01e37e"),Artifact("tokenizer","tokenizer.json","tokenizer.json",32_170_510L,"4d777ef5bdc1aa36227abdfb77c3e49e7b9c892d16e1b6bda41c393504828be4")})};
 /// <summary>
 /// The shared validator runs first. Then any pack is rejected whose capability or architecture
 /// differs, whose backend set is empty or names a backend outside CPU and WebGPU, whose artifact
 /// count is not exactly five, or that lacks any built-in role with its exact relative path. For
 /// example, a pack with the five roles but the tokenizer under a different path fails. Because the
 /// count must match, a duplicated pair always leaves one required pair missing.
 /// </summary>
 internal static void Validate(TensorModelPackDefinition definition){TensorModelDefinitionValidator.Validate(definition); if(definition.Capability!=TensorCapability.Embedding||definition.RuntimeArchitecture!=Architecture||definition.SupportedBackends.Count==0||!definition.SupportedBackends.IsSubsetOf(Backends)||definition.Artifacts.Count!=EmbeddingGemma2.Artifacts.Count||EmbeddingGemma2.Artifacts.Any(required=>!definition.Artifacts.Any(artifact=>artifact.Role==required.Role&&artifact.RelativePath==required.RelativePath)))throw new Taldenix.Inference.Common.InferenceException(Taldenix.Inference.Common.InferenceFailureCode.UnsupportedFeature,"This is not a compatible EmbeddingGemma ONNX pack.");}
 /// <summary>
 /// The hash input is the fixed lines joined by newlines, followed by one "role=hash" line per
 /// artifact. The artifacts are sorted ordinally by role and their hashes are lowercased, so
 /// artifact order and hash letter case do not change the result. Any changed artifact hash or
 /// changed fixed line does change it. The output is lowercase hex.
 /// </summary>
 internal static string Fingerprint(TensorModelPackDefinition definition)=>Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\n',"embeddinggemma2-onnx-fp32-1","ort-1.30.0-webgpu-0.4.0","task: search result | query: {text}","title: {title-or-none} | text: {text}","gemma4-pil-rgb-22bit-patch16-pool3-budget280","sentence_embedding-768-l2",string.Join('\n',definition.Artifacts.OrderBy(artifact=>artifact.Role,StringComparer.Ordinal).Select(artifact=>artifact.Role+"="+artifact.Sha256.ToLowerInvariant()))))));}
public static class GemmaEmbeddingSetup {
 public static Taldenix.Inference.Common.Setup.InferenceSetupDefinition Definition { get; } = new(new("taldenix.tensor.embedding.gemma","EmbeddingGemma",Taldenix.Inference.Common.InferenceImplementationKind.Tensor,new[]{Taldenix.Inference.Common.InferenceTask.Embedding}),"On-device text and image embeddings through ONNX Runtime. Install a model and load it explicitly on CPU or WebGPU.",0,true,Taldenix.Inference.Common.InferenceSupport.Supported,Taldenix.Inference.Common.InferenceSupport.Supported){Icon=Taldenix.Inference.Common.Setup.SetupIcons.FromResource(typeof(GemmaEmbeddingSetup).Assembly,"Icons/gemma.svg"),Group=Taldenix.Inference.Common.Setup.SetupProviderGroup.ThisComputer};
 /// <summary>
 /// When no probe is passed, the Gemma CPU/WebGPU probe is used.
 /// </summary>
 public static TensorSettingsManager CreateSettingsManager(Taldenix.Inference.Common.Setup.ISetupCommitTarget<TensorSetupChanges> target,ITensorModelPackManager packs,ITensorModelList models,ITensorEmbeddingInference? instance=null,ITensorBackendProbe? backendProbe=null)=>new(Definition,target,models,packs,instance,backendProbe??new GemmaBackendProbe());
}
public sealed class GemmaEmbeddingEngineProvider:ITensorEngineProvider {
 public TensorEngineDefinition Definition{get;}=new(GemmaEmbeddingSetup.Definition,"EmbeddingGemma");
 public IReadOnlyList<TensorModelPackDefinition> BuiltInModels{get;}=[GemmaEmbeddingModels.EmbeddingGemma2];
 public Task<TensorInstalledReport> GetInstalledModelsAsync(TensorModelPackManager packs,CancellationToken cancellationToken=default)=>TensorInstalledPacks.ReportAsync(packs,BuiltInModels,Accepts,null,cancellationToken);
 /// <summary>
 /// A pack meant for another engine returns false. A pack that claims embedding with this
 /// architecture but fails Validate throws instead of being skipped.
 /// </summary>
 private static bool Accepts(TensorModelPackDefinition model){if(model.Capability!=TensorCapability.Embedding||model.RuntimeArchitecture!=GemmaEmbeddingModels.Architecture)return false;GemmaEmbeddingModels.Validate(model);return true;}
 public ITensorModelInstance CreateInstance(ITensorModelPackManager packs,TensorBackendKind backend,string scratchDirectory)=>new GemmaEmbeddingInference(packs,backend);
 /// <summary>
 /// Only null, or an embedding instance whose descriptor id equals this setup's implementation id,
 /// is passed on. Any other instance throws ArgumentException.
 /// </summary>
 public TensorSettingsManager CreateSettingsManager(Taldenix.Inference.Common.Setup.ISetupCommitTarget<TensorSetupChanges> target,ITensorModelPackManager packs,ITensorModelList models,ITensorModelInstance? instance=null,ITensorModelSource? source=null,ITensorArtifactReader? reader=null,ITensorBackendProbe? backendProbe=null){var typed=instance switch{null=>null,ITensorEmbeddingInference value when value.Descriptor.Id==Definition.Setup.Implementation.Id=>value,_=>throw new ArgumentException("The instance does not belong to EmbeddingGemma.",nameof(instance))};return GemmaEmbeddingSetup.CreateSettingsManager(target,packs,models,typed,backendProbe);}
}
sealed class GemmaBackendProbe:ITensorBackendProbe {
 /// <summary>
 /// The synchronous check runs on the thread pool, so native runtime loading does not block the
 /// caller. The token can cancel it before it starts and at each checkpoint.
 /// </summary>
 public Task<TensorBackendAvailability> CheckAsync(TensorBackendProbeRequest request,CancellationToken cancellationToken=default)=>Task.Run(()=>Check(request,cancellationToken),cancellationToken);
 private static TensorBackendAvailability Check(TensorBackendProbeRequest request,CancellationToken token){
  token.ThrowIfCancellationRequested();
  // A request that fails the shared local checks for this implementation id returns that result
  // straight away, before any runtime work.
  if(TensorBackendProbes.ValidateLocalRequest(request,GemmaEmbeddingSetup.Definition.Implementation.Id) is {} invalid)return invalid;
  if(TensorBackendProbes.RejectUnboundNativePlan(request) is {} fixedMismatch)return fixedMismatch;
  var backend=GemmaOnnxBackend.Resolve(request.RequestedBackend);
  // The resolved backend, not the requested value, is what gets checked against the supported set.
  if(!GemmaEmbeddingModels.Backends.Contains(backend))return TensorBackendAvailability.Observe(request,TensorBackendAvailabilityState.Unsupported,"EmbeddingGemma supports CPU and WebGPU.");
  try{
   // Creating and disposing the session options is the whole test. It can succeed without the
   // model ever fitting in memory, which is why the message makes no promise about allocation.
   using var options=GemmaOnnxBackend.CreateOptions(backend);token.ThrowIfCancellationRequested();
   return TensorBackendAvailability.Observe(request,TensorBackendAvailabilityState.Available,$"{backend} runtime prerequisites are available. Model allocation is not guaranteed.");
  }catch(Exception error) when(error is Taldenix.Inference.Common.InferenceException or OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or TypeInitializationException or PlatformNotSupportedException) {
   // Only these runtime, native-loading and platform exceptions become Unavailable. Any other
   // exception, including cancellation, propagates to the caller.
   return TensorBackendAvailability.Observe(request,TensorBackendAvailabilityState.Unavailable,$"{backend} runtime/device prerequisites are unavailable.");
  }
 }
}
