/*
 * Asynchronous reads on behalf of a host scope owner: a paged folder listing from a start index, a
 * file read as text, a file read as raw PDF bytes, and decoding any stream into TextContent; every
 * call takes a cancellation token.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.FileViewer.Contracts;

public interface IRemoteFileReads
{
    Task<RemoteFileListing> ListAsync(
        HostScopeTarget owner,
        string folder,
        int start,
        CancellationToken cancellationToken);
    Task<TextContent> ReadTextAsync(
        HostScopeTarget owner,
        string path,
        CancellationToken cancellationToken);
    Task<byte[]> ReadPdfAsync(
        HostScopeTarget owner,
        string path,
        CancellationToken cancellationToken);
    Task<TextContent> DecodeTextAsync(
        Stream content,
        CancellationToken cancellationToken);
}
