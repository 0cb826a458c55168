/*
 * Encodes a JSON content array into continuation state tied to a connection and model id, checks
 * whether state matches that pair, and decodes a chat message back into JSON;
 * ILlmContinuationCodecSource exposes one codec.
 */
namespace Taldenix.Inference.Connect.LLM.Internal;

using System.Text.Json.Nodes;
using Taldenix.Inference.Common.LLM;

internal interface ILlmContinuationCodec
{
    LlmContinuationState Encode(LlmConnection connection, string modelId, JsonArray content);

    bool IsBound(
        LlmContinuationState state,
        LlmConnection connection,
        string modelId);

    JsonArray DecodeMessage(
        LlmChatMessage message,
        LlmConnection connection,
        string modelId);
}

internal interface ILlmContinuationCodecSource
{
    ILlmContinuationCodec ContinuationCodec { get; }
}
