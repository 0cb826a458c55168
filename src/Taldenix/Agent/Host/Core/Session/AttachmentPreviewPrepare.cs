namespace Taldenix.Agent.Host.Core.Session;

public sealed partial class AttachmentPreviewPreparer(IAttachmentPreviewEncoder encoder)
{
    /// <summary>
    /// One preview per source, in the sources' order: a decodable image within the size limit is
    /// encoded to a PNG, an image that cannot be shown keeps the reason, anything else is a
    /// generic document.
    /// </summary>
    public async Task<IReadOnlyList<PreparedAttachmentPreview>> PrepareAsync(
        IReadOnlyList<AttachmentPreviewSource> sources, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sources);
        List<PreparedAttachmentPreview> prepared = [];
        foreach (var source in sources)
        {
            var description = Describe(source.Name, source.Data.Span, source.DeclaredMediaType, source.DeclaredImage);
            var status = description.Status;
            string? reason = null;
            AttachmentPreviewEncoding? encoding = null;
            if (status == AttachmentPreviewStatus.ReadyImage)
            {
                reason = SourceRefusal(source.Data.Span);
                if (reason is null)
                {
                    encoding = await encoder.EncodeAsync(source.Data, description.MediaType, cancellationToken).ConfigureAwait(false);
                    reason = encoding.UnavailableReason;
                }
                if (reason is not null || encoding?.Png is null) status = AttachmentPreviewStatus.UnavailableImage;
            }
            else if (status == AttachmentPreviewStatus.UnavailableImage)
                reason = "The file is not an image this host can decode.";
            var png = status == AttachmentPreviewStatus.ReadyImage ? encoding!.Png!.Value.ToArray() : null;
            prepared.Add(new(source.Position, new AttachmentPreview(
                Guid.NewGuid(), source.Name, description.Classification, description.MediaType, source.Data.Length,
                status, png is null ? null : encoding!.Width, png is null ? null : encoding!.Height, png, reason)));
        }
        Validate(prepared);
        return prepared;
    }
}
