using System.Security.Cryptography;

namespace Taldenix.Agent.Remote;

/// The client side of one remote-file upload — begins it, streams it in chunks, then ends it.
public static class RemoteUpload
{
    /// One request — answers with the response message.
    public delegate Task<RemoteMessage> Request(string type, object? body, CancellationToken cancellationToken);

    /// Stream <paramref name="content"/> as one upload — begins it, sends it chunk by chunk, then ends it with the SHA-256 of its bytes, returning the upload identifier.
    public static async Task<Guid> SendFileAsync(Request request, string name, Stream content, long length, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var uploadId = Guid.NewGuid();
        (await request("file.begin", new RemoteFileBegin(uploadId, name, length), cancellationToken).ConfigureAwait(false))
            .Expect("ok");
        // Chunk indexes start at 0 and rise by one, and each chunk must be answered "ok" before
        // the next is read.
        var sha256 = await SendChunksAsync(content, async (index, data, token) =>
        {
            (await request("file.chunk", new RemoteFileChunk(uploadId, index, data), token).ConfigureAwait(false))
                .Expect("ok");
        }, cancellationToken).ConfigureAwait(false);
        (await request("file.end", new RemoteFileEnd(uploadId, sha256), cancellationToken).ConfigureAwait(false))
            .Expect("ok");
        return uploadId;
    }

    /// Read <paramref name="content"/> in chunks and send each — returns the hexadecimal SHA-256 of every byte taken.
    public static async Task<string> SendChunksAsync(
        Stream content,
        Func<int, byte[], CancellationToken, Task> send,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(send);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1572864];
        for (var index = 0;; index++)
        {
            var filled = 0;
            // ReadAsync may return fewer bytes than asked, so keep reading until the buffer is
            // full or the stream ends; each chunk except the last is then exactly 1572864 bytes.
            while (filled < buffer.Length)
            {
                var read = await content.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                filled += read;
            }
            // An empty stream, or one whose length is an exact multiple of the buffer, ends here
            // without sending an empty chunk.
            if (filled == 0)
            {
                break;
            }
            hash.AppendData(buffer, 0, filled);
            // The slice copies the filled bytes, so the buffer can be reused for the next read
            // while the sent array stays intact.
            await send(index, buffer[..filled], cancellationToken).ConfigureAwait(false);
            // A short chunk means the stream ended, which saves a further read.
            if (filled < buffer.Length)
            {
                break;
            }
        }
        // Lowercase hex of the 32-byte digest, always 64 characters; the same value is sent in
        // file.end, so the receiver must hash every chunk in the same order.
        return Convert.ToHexStringLower(hash.GetCurrentHash());
    }
}
