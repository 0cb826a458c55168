using Taldenix.Agent.Host.Core.Inference;
using Taldenix.Inference.Connect.LLM;

namespace Taldenix.Agent.Host.Inference.Contracts;

/// <summary>
/// Encodes and decodes persisted conversation payloads.
/// </summary>
public interface IInferencePayloadCodec
{
    /// <summary>The format this build writes for one payload kind.</summary>
    InferencePayloadFormat CurrentFormat(string kind);

    /// <summary>Whether this build can decode the given format and version.</summary>
    bool CanDecode(InferencePayloadFormat format);

    /// <summary>Encodes one settled message.</summary>
    InferencePayload EncodeSettledMessage(LlmChatMessage message);

    /// <summary>Decodes one persisted message.</summary>
    LlmChatMessage DecodeMessage(InferencePayload payload);

    /// <summary>Encodes a settled, immutable context checkpoint.</summary>
    InferencePayload EncodeSettledContext(LlmAgentContext context);

    /// <summary>Encodes a live context.</summary>
    InferencePayload EncodeLiveContext(LlmAgentContext context);

    /// <summary>Decodes a settled or live context.</summary>
    LlmAgentContext DecodeContext(InferencePayload payload);

    /// <summary>Encodes omitted attachments.</summary>
    InferencePayload EncodeOmittedAttachments(IReadOnlyList<LlmOmittedAttachment> omitted);

    /// <summary>Decodes omitted attachments.</summary>
    IReadOnlyList<LlmOmittedAttachment> DecodeOmittedAttachments(InferencePayload payload);
}
