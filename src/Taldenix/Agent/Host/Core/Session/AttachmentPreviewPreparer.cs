namespace Taldenix.Agent.Host.Core.Session;

/// <summary>Prepares the previews of a prompt's attachments.</summary>
public sealed partial class AttachmentPreviewPreparer
{
    /// <summary>
    /// A prepared capture names each attachment ordinal at most once, in ascending order from zero
    /// up, each with its preview.
    /// </summary>
    public static void Validate(IReadOnlyList<PreparedAttachmentPreview> previews)
    {
        ArgumentNullException.ThrowIfNull(previews);
        var last = -1;
        foreach (var prepared in previews)
        {
            ArgumentNullException.ThrowIfNull(prepared);
            ArgumentNullException.ThrowIfNull(prepared.Preview, nameof(previews));
            if (prepared.Position <= last)
                throw new ArgumentException("Prepared previews must have ascending, distinct positions.", nameof(previews));
            last = prepared.Position;
        }
    }
}
