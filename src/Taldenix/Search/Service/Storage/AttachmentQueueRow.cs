namespace Taldenix.Search.Service.Storage;

/// <summary>
/// One node waiting in the attachment queue, with its position.
/// </summary>
public sealed class AttachmentQueueRow
{
    public Guid NodeId { get; set; }
    /// <summary>
    /// Gives the node's place in the queue order.
    /// </summary>
    public int Position { get; set; }
}
