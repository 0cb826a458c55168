/*
 * Two ways HTTP clients get created: owned by the SDK or borrowed from a host factory.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;

public enum InferenceHttpCreationMode
{
    SdkGenerationOwned,
    BorrowHostFactory
}
