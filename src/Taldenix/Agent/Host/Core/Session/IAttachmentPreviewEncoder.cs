using Taldenix.Persist;

namespace Taldenix.Agent.Host.Core.Session;

// Port for the bounded decode/resize/encode that produces attachment image
// previews and model-safe conversions. Everything an encode consumes arrives
// from outside the workspace, so an implementation treats the bytes as
// hostile and refuses with a reason rather than produce anything when a
// bound or a library result says the input was wrong.
public interface IAttachmentPreviewEncoder : IDisposable
{
    // An undecodable image is Unavailable(reason), never a throw.
    Task<AttachmentPreviewEncoding> EncodeAsync(ReadOnlyMemory<byte> source,
        string mediaType, CancellationToken cancellationToken);

    // Images over the model's upstream byte limit convert to a model-safe
    // image with fewer bytes: non-JPEG sources try PNG first, then JPEG at
    // q92/85/75 per long edge, shrinking the edge until a step fits.
    Task<AttachmentImageConversion> ConvertAsync(ReadOnlyMemory<byte> source,
        string mediaType, CancellationToken cancellationToken);
}
