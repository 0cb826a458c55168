/*
 * Message records for reading a file's linked text and for moving data in indexed chunks keyed by
 * TransferId. RemoteLinkedTextRead and RemoteLinkedText carry the same RemoteRecord message type.
 */
namespace Taldenix.Agent.Remote;

[RemoteRecord(RemoteMessageTypes.FileLinkedText)]
public sealed record RemoteLinkedTextRead(
    Guid SessionId,
    string Path,
    Guid TransferId);

[RemoteRecord(RemoteMessageTypes.FileLinkedText)]
public sealed record RemoteLinkedText(string? Text);

[RemoteRecord(RemoteMessageTypes.TransferData)]
public sealed record RemoteTransferData(
    Guid TransferId,
    int Index,
    bool Last,
    long Length,
    byte[] Data);

[RemoteRecord(RemoteMessageTypes.TransferRead)]
public sealed record RemoteTransferRead(Guid TransferId, int Index);

[RemoteRecord(RemoteMessageTypes.TransferCancel)]
public sealed record RemoteTransferCancel(Guid TransferId);
