using Taldenix.Agent.Sdk;
using Serilog;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>
/// Flattens the attachments of a prompt, a model reply or a tool result into preview sources, one
/// per attachment in order, and prepares their previews for the store.
/// </summary>
internal static class AttachmentPreviewSources
{
    public static IReadOnlyList<AttachmentPreviewSource> Of(PromptInput input) =>
        [.. input.Attachments.Select((attachment, position) => new AttachmentPreviewSource(
            position, attachment.FileName, attachment.Data,
            attachment.MediaType ?? "application/octet-stream",
            attachment.Kind == Taldenix.Agent.Sdk.Inference.LlmBinaryKind.Image))];

    public static IReadOnlyList<AttachmentPreviewSource> Of(Taldenix.Inference.Connect.LLM.LlmChatMessage message) =>
        [.. message.Attachments.OfType<Taldenix.Inference.Common.LLM.LlmAttachment>().Select((attachment, position) =>
            new AttachmentPreviewSource(
                position, attachment.FileName, attachment.Data,
                attachment.MediaType ?? "application/octet-stream",
                attachment.Kind == Taldenix.Inference.Common.LLM.LlmBinaryKind.Image))];

    public static IReadOnlyList<AttachmentPreviewSource> Of(AgentToolResult result) =>
        [.. result.Content.OfType<ToolBinaryContent>().Select((content, position) => new AttachmentPreviewSource(
            position, content.FileName ?? $"attachment-{position + 1}", content.Data, content.MediaType,
            content.Kind == ToolBinaryKind.Image))];

    /// <summary>
    /// Previews of output that is already produced: without a preparer, or when preparing fails,
    /// the output is stored without previews rather than lost.
    /// </summary>
    public static async Task<IReadOnlyList<PreparedAttachmentPreview>> PrepareOutputAsync(
        AttachmentPreviewPreparer? previews, IReadOnlyList<AttachmentPreviewSource> sources, string what)
    {
        if (previews is null || sources.Count == 0) return [];
        try { return await previews.PrepareAsync(sources, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error)
        {
            Log.Warning(error, "Could not prepare attachment previews of the {What}", what);
            return [];
        }
    }
}
