/*
 * Kinds of inference work; several names alias Llm or Image and equal those values.
 */
namespace Taldenix.Inference.Tensor.Common;

public enum TensorCapability
{
    Llm,
    Image,
    Decision,
    SpeechTranscription,
    Embedding,
    TextRecognition,
    MediaDecoding,
    SpeechToText,
    SpeechToTranslatedText,
    LanguageGeneration = Llm,
    TextInference = Llm,
    Text = Llm,
    ImageGeneration = Image,
    TextToImage = Image,
}
