using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Converts a prompt's images that are over the model's per-image byte limit into model-safe
/// images before the prompt is queued; every other attachment is kept exactly as given.
/// </summary>
public sealed class AttachmentImageConverter(IAttachmentPreviewEncoder encoder)
{
    /// <summary>The upstream model's per-image byte limit (8 MiB).</summary>
    public const int ModelImageBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The input with each oversized image replaced by its conversion; an image that cannot be
    /// converted refuses the prompt with the encoder's reason.
    /// </summary>
    public async Task<PromptInput> ConvertAsync(PromptInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!input.Attachments.Any(Oversized)) return input;
        List<LlmAttachment> attachments = [];
        foreach (var attachment in input.Attachments)
        {
            if (!Oversized(attachment)) { attachments.Add(attachment); continue; }
            var conversion = await encoder.ConvertAsync(attachment.Data,
                attachment.MediaType ?? "application/octet-stream", cancellationToken).ConfigureAwait(false);
            if (!conversion.Succeeded)
                throw new InvalidOperationException($"{attachment.FileName}: {conversion.FailureReason}");
            attachments.Add(attachment with { Data = conversion.Data!, MediaType = conversion.MediaType });
        }
        return input with { Attachments = attachments };
    }

    private static bool Oversized(LlmAttachment attachment) =>
        attachment.Kind == LlmBinaryKind.Image && attachment.Data.Length > ModelImageBytes;
}
