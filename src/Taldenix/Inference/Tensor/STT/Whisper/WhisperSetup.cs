/*
 * Declares the setup definition for the tensor Whisper speech-transcription provider and builds
 * its settings manager. The definition's implementation id is also what WhisperBackendProbe
 * validates requests against. CreateSettingsManager forwards the caller's collaborators, uses a
 * new WhisperBackendProbe when no probe is given, and always builds a WhisperModelResolver from
 * the optional source and reader.
 */
using Taldenix.Inference.Tensor.Common;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Setup;

using System.Reflection;



namespace Taldenix.Inference.Tensor.STT.Whisper;

public static class WhisperSetup
{
    public static InferenceSetupDefinition Definition { get; } = new(
        new("taldenix.tensor.whisper", "Taldenix Tensor Whisper",
        InferenceImplementationKind.Tensor, [InferenceTask.SpeechTranscription]),
        "Resident speech transcription with GPU-first automatic selection and CPU fallback. Select and explicitly install a model; the host controls Load and Unload.",
        0, true, InferenceSupport.Supported, InferenceSupport.Supported)
    { Icon = SetupIcons.FromResource(typeof(SetupIcons).Assembly, "Icons/openai.svg"), Group = SetupProviderGroup.ThisComputer };

    public static TensorSettingsManager CreateSettingsManager(
        ISetupCommitTarget<TensorSetupChanges> target, ITensorModelPackManager packs,
        ITensorModelList models, ITensorSpeechToTextInference? instance = null, ITensorModelSource? source = null,
        ITensorArtifactReader? reader = null, ITensorBackendProbe? backendProbe = null) =>
        new(Definition, target, models, packs, instance, backendProbe ?? new WhisperBackendProbe(),
            new WhisperModelResolver(source, reader));
}
