/*
 * Checks Whisper model packs at two levels: the pack definition, through Validate, and the binary
 * header of the checkpoint file, through Inspect. Inspect reads the fixed header fields, rejects
 * any combination of sizes it does not accept, and turns the vocabulary size into
 * WhisperModelMetadata. That metadata then gives the language list, the capabilities it reports,
 * and the language code resolved for a request.
 */
using System.Text;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;

namespace Taldenix.Inference.Tensor.STT.Whisper;

internal sealed record WhisperModelMetadata(bool EnglishOnly, InferenceSupport SupportsTranslation, int LanguageCount)
{
    /// <summary>
    /// The list holds 100 codes. Take(LanguageCount) with 99 drops the last one, "yue", and 100
    /// keeps all of them.
    /// </summary>
    private static readonly string[] LanguageCodes =
        "en zh de es ru ko fr ja pt tr pl ca nl ar sv it id hi fi vi he uk el ms cs ro da hu ta no th ur hr bg lt la mi ml cy sk te fa lv bn sr az sl kn et mk br eu is hy ne mn bs kk sq sw gl mr pa si km sn yo so af oc ka be tg sd gu am yi lo uz fo ht ps tk nn mt sa lb my bo tl mg as tt haw ln ha ba jw su yue"
            .Split(' ');

    /// <summary>
    /// Builds a new array on every read. An English-only model exposes just "en", whatever
    /// LanguageCount holds.
    /// </summary>
    public IReadOnlyList<string> Languages => EnglishOnly ? ["en"] : LanguageCodes.Take(LanguageCount).ToArray();

    public SpeechToTextCapabilities Capabilities => new(EnglishOnly, SupportsTranslation,
        EnglishOnly ? InferenceSupport.Unsupported : InferenceSupport.Supported, Languages, WhisperPcm.MinimumRate, WhisperPcm.MaximumRate, WhisperPcm.MaximumChannels,
        InferenceSupport.Supported);

    /// <summary>
    /// The translation check runs before the language is resolved, so an unsupported translation
    /// request fails even when the language is valid. A null language gives "en" for English-only
    /// models and "auto" for others. Codes are lower-cased before an ordinal lookup, so "DE"
    /// becomes "de", while "de" on an English-only model throws InvalidRequest.
    /// </summary>
    public string Language(SpeechToTextOptions options)
    {
        if (options.TranslateToEnglish && SupportsTranslation == InferenceSupport.Unsupported)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, "This Whisper model does not support translation to English.");

        if (options.Language is null)
            return EnglishOnly ? "en" : "auto";

        var language = options.Language.ToLowerInvariant();
        return Languages.Contains(language, StringComparer.Ordinal)
            ? language
            : throw new InferenceException(InferenceFailureCode.InvalidRequest, "Select a supported Whisper language code, or null for automatic detection.");
    }
}

internal static class WhisperCompatibility
{
    /// <summary>
    /// Runs the general validator first, then the Whisper rules. The 48-byte minimum equals the
    /// header Inspect reads: a 4-byte magic value plus eleven 4-byte integers. CPU support is
    /// required, and no backend other than CPU and CUDA is allowed.
    /// </summary>
    internal static void Validate(TensorModelPackDefinition definition)
    {
        TensorModelDefinitionValidator.Validate(definition);
        if (definition.Capability != TensorCapability.SpeechToText || definition.RuntimeArchitecture != TensorSpeechModels.WhisperRuntimeArchitecture ||
            definition.Artifacts.Count != 1 || definition.Artifacts[0].Role != "model" || definition.Artifacts[0].Length < 48L ||
            !definition.SupportedBackends.Contains(TensorBackendKind.CpuManaged) ||
            definition.SupportedBackends.Any(static backend => backend is not TensorBackendKind.CpuManaged and not TensorBackendKind.CudaNative))
            throw new ArgumentException("Whisper requires one self-contained GGML model, CPU support and optional GGML CUDA support.", nameof(definition));
    }

    internal static WhisperModelMetadata Inspect(Stream stream)
    {
        // The reader leaves the stream open, so the caller still owns it. Reading starts at the
        // stream's current position and uses little-endian integers.
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (reader.ReadUInt32() != 0x67676d6c)
            throw new InvalidDataException("Not a Whisper GGML checkpoint.");
        var vocabulary = reader.ReadInt32();
        var audioContexts = reader.ReadInt32();
        var width = reader.ReadInt32();
        var heads = reader.ReadInt32();
        var layers = reader.ReadInt32();
        var textContexts = reader.ReadInt32();
        var textWidth = reader.ReadInt32();
        var textHeads = reader.ReadInt32();
        var textLayers = reader.ReadInt32();
        var mels = reader.ReadInt32();
        var weightType = reader.ReadInt32();
        // Width must pair with one layer count. For example, width 768 passes only with 12 layers,
        // and any width not listed fails.
        var knownArchitecture = width switch
        {
            384 => layers == 4,
            512 => layers == 6,
            768 => layers == 12,
            1024 => layers == 24,
            1280 => layers == 32,
            _ => false
        };
        // A turbo layout is the only case allowed a text layer count different from the audio
        // layer count. It must have 32 audio layers, 4 text layers and vocabulary 51866.
        var turboArchitecture = layers == 32 && textLayers == 4;

        // Further rules: there must be 64 width units per head, and vocabulary 51866 needs 128 mel
        // bins and 32 layers, while 51864 and 51865 need 80 mel bins. Only weight types 0 and 1
        // are accepted.
        if (!knownArchitecture || audioContexts != 1500 || textContexts != 448 ||
            textWidth != width || heads * 64L != width || textHeads != heads || textLayers != layers && !turboArchitecture ||
            vocabulary is not 51864 and not 51865 and not 51866 || mels != (vocabulary == 51866 ? 128 : 80) ||
            vocabulary == 51866 && layers != 32 || turboArchitecture && vocabulary != 51866 || weightType is not 0 and not 1)
            throw new InvalidDataException("Unsupported Whisper architecture, vocabulary or weight encoding.");

        // Vocabulary 51864 marks an English-only model. Translation is supported only for
        // non-English, non-turbo models, and vocabulary 51866 exposes 100 languages where the
        // others expose 99.
        return new(vocabulary == 51864, vocabulary != 51864 && !turboArchitecture ? InferenceSupport.Supported : InferenceSupport.Unsupported, vocabulary == 51866 ? 100 : 99);
    }
}
