using Taldenix.Agent.Plugin;
using Taldenix.Agent.Plugins.Remote;
using Taldenix.Agent.Remote;
using Taldenix.FileViewer.Contracts;
using EntryRecord = Taldenix.Agent.Remote.RemoteFileEntry;
using Listing = Taldenix.FileViewer.Contracts.RemoteFileListing;
using ListingRecord = Taldenix.Agent.Remote.RemoteFileListing;
using ListRead = Taldenix.Agent.Remote.RemoteFilesList;
using LinkedTextRead = Taldenix.Agent.Remote.RemoteLinkedTextRead;
using Microsoft.Extensions.Logging;
using Read = Taldenix.Agent.Remote.RemoteFileVersionRead;

namespace Taldenix.Agent.Plugins.Remote.FileViewer;

/// <summary>Connect a parent's file reads to File Viewer.</summary>
public sealed class Integration : IRemoteIntegration
{
    public IRemoteParentHandler Create(PluginContext context, RemoteLink link,
        IRemoteLinkedFiles linkedFiles, IRemoteSignIns signIns, IRemoteTransfers transfers,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(context);
        return new FileViewerHandler(context.Services.Import<IRemoteFileReads>(
            "taldenix.fileviewer", "file.reads"), link, linkedFiles, transfers);
    }
}

internal sealed class FileViewerHandler : IRemoteParentHandler
{
    private IRemoteFileReads _reads;
    private RemoteLink _link;
    private IRemoteLinkedFiles _linkedFiles;
    private IRemoteTransfers _transfers;

    public FileViewerHandler(IRemoteFileReads reads, RemoteLink link,
        IRemoteLinkedFiles linkedFiles, IRemoteTransfers transfers)
    {
        _reads = reads;
        _link = link;
        _linkedFiles = linkedFiles;
        _transfers = transfers;
    }

    public async Task HandleAsync(string from, RemoteMessage message, CancellationToken cancellationToken)
    {
        switch (message.Type)
        {
            case "files.list":
            {
                ListRead r = message.Read<ListRead>();
                // A missing start is read as 0, the first entry of the folder.
                Listing l = await _reads.ListAsync(Owner(r.Owner), r.Folder, r.Start ?? 0, cancellationToken)
                    .ConfigureAwait(false);
                // Contract entries are copied into remote records field by field; omitted count
                // and next start go back so the parent can page on.
                await _link.SendAsync(from, "files", new ListingRecord(l.Folder, l.Parent,
                        [
                            .. l.Entries
                                .Select(e => new EntryRecord(e.Name, e.Path, e.Folder, e.Length)),
                        ],
                        l.Omitted, l.Next), message.Id, cancellationToken)
                    .ConfigureAwait(false);
                break;
            }
            case "file.text":
            {
                Read r = message.Read<Read>();
                TextContent? text = await _reads.ReadTextAsync(Owner(r.Owner), r.Path, cancellationToken)
                    .ConfigureAwait(false);
                // A null result means the file no longer exists; it is reported as
                // KeyNotFoundException rather than sending empty content.
                if (text is null) throw new KeyNotFoundException("The file is gone.");
                // Text is sent as UTF-8 bytes, so chunk index refers to byte slices, not
                // characters; a multi-byte character may span two chunks.
                await ChunkAsync(from, message, System.Text.Encoding.UTF8.GetBytes(text.Text), r.Index,
                        cancellationToken).ConfigureAwait(false);
                break;
            }
            case "file.pdf":
            {
                Read r = message.Read<Read>();
                byte[] content = await _reads.ReadPdfAsync(Owner(r.Owner), r.Path, cancellationToken)
                    .ConfigureAwait(false);
                await ChunkAsync(from, message, content, r.Index, cancellationToken).ConfigureAwait(false);
                break;
            }
            case "file.linked.text":
            {
                LinkedTextRead r = message.Read<LinkedTextRead>();
                // The parent's transfer id ties this reply to its request; the callback's result
                // is what gets sent, under the token the transfer passes in.
                await _transfers.SendAsync(from, message, r.TransferId, async token =>
                {
                    await using Stream stream = await _linkedFiles.OpenAsync(r.SessionId, r.Path, token)
                        .ConfigureAwait(false);
                    // IOException from decoding is rethrown as InvalidOperationException with the
                    // same message, so the transfer sees one failure type; the opened stream is
                    // still disposed by the await using.
                    try { return new RemoteLinkedText((await _reads.DecodeTextAsync(stream, token).ConfigureAwait(false)).Text); }
                    catch (IOException ex) { throw new InvalidOperationException(ex.Message, ex); }
                }, cancellationToken).ConfigureAwait(false);
                break;
            }
            default:
                // Any other message type is rejected as an error instead of being ignored.
                throw new ArgumentException("The request type " + message.Type + " is not a File Viewer request.");
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private static Taldenix.Agent.Sdk.HostScopeTarget Owner(RemoteOwner owner) => RemoteOwners.Target(owner);

    /// <summary>
    /// Every chunk reply carries the request id so the parent can match it to its read.
    /// </summary>
    private Task ChunkAsync(string to, RemoteMessage request, byte[] content, int index,
        CancellationToken cancellationToken) => _link.SendAsync(to, "file.data",
        RemoteFileData.Of(content, index), request.Id, cancellationToken);
}
