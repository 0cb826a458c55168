namespace Taldenix.LocalServices;

using Contracts;
using System.Security.Cryptography;
using System.Text.Json;

// An in-flight BlobWrite request's body, received as chunks. Each chunk is checked against
// the transfer, its sequence and the declared total before it is written, and the body is
// usable only once the closing hash matches.
sealed class ServiceBodyTransfer(Guid transferId, Stream stream) : IDisposable
{
    private readonly Stream stream = stream;
    private long? total;
    private long received;
    private int sequence;
    private readonly IncrementalHash hash =
        IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    internal Guid TransferId { get; } = transferId != Guid.Empty ? transferId
        : throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);

    internal bool Complete { get; private set; }

    internal Stream Body => Complete ? stream
        : throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);

    // None of these checks is optional: the transfer identity, the sequence and the declared
    // total must agree with every earlier chunk, and the final chunk's hash must match the
    // bytes received.
    internal async Task AppendAsync(BlobChunkMessage chunk, CancellationToken token)
    {
        // A chunk after completion, out of order, for another transfer, with a negative or changed
        // total, or carrying more bytes than remain, is rejected before anything is written.
        if (Complete || chunk.TransferId != TransferId || chunk.Sequence != sequence
            || chunk.TotalBytes < 0 || total is { } declared && declared != chunk.TotalBytes
            || chunk.Data.Length > chunk.TotalBytes - received)
            throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);
        // The first chunk fixes the total; later chunks were already required to repeat it.
        total = chunk.TotalBytes;
        await stream.WriteAsync(chunk.Data, token).ConfigureAwait(false);
        hash.AppendData(chunk.Data);
        received += chunk.Data.Length;
        // The checked add turns a sequence overflow into an exception instead of a wrap back to a
        // reused number.
        sequence = checked(sequence + 1);
        // Only the chunk that carries a hash closes the body; earlier chunks return here.
        if (chunk.FinalSha256 is not { } sent) return;
        // The hash is checked against every byte appended, so a short body or any altered chunk
        // fails even when the sequence was in order.
        if (received != total || !sent.AsSpan().SequenceEqual(hash.GetHashAndReset()))
            throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);
        // The body is rewound so readers start from its first byte.
        stream.Position = 0;
        Complete = true;
    }

    // The routing payload names the body transfer instead of carrying the content.
    //
    // The object shape and the exact member set are the contract: a stray member or a
    // missing or empty id is a malformed request.
    internal static Guid ReadId(JsonElement payload) =>
        payload.ValueKind == JsonValueKind.Object
            && payload.EnumerateObject().Count() == 1
            && payload.TryGetProperty("bodyTransferId", out var id)
            && id.ValueKind == JsonValueKind.String && id.TryGetGuid(out var identifier)
            && identifier != Guid.Empty ? identifier
            : throw new ServiceProtocolException(ServiceErrorCode.ProtocolViolation);

    internal static JsonElement Reference(Guid transferId) =>
        JsonSerializer.SerializeToElement(new { bodyTransferId = transferId });

    // Reads the stream once and sends it as numbered chunks through one reusable buffer; the
    // last chunk carries the SHA-256 of the whole body. A stream that cannot seek is buffered
    // first, so its length is known before the first chunk is sent.
    internal static async Task SendAsync(Guid epoch, Guid requestId, Guid transferId,
        Stream input, Func<ServiceMessage, CancellationToken, Task> send, CancellationToken token)
    {
        MemoryStream? buffered = null;
        try
        {
            if (!input.CanSeek)
            {
                buffered = new MemoryStream();
                await input.CopyToAsync(buffered, token).ConfigureAwait(false);
                buffered.Position = 0;
                input = buffered;
            }
            // The total counts from the current position, so bytes already consumed before the
            // call are not sent.
            long total = input.Length - input.Position;
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // One buffer is reused for every read; each message gets its own copy through the
            // range slice, so a later read cannot change a chunk already handed to send.
            byte[] buffer = new byte[1048483];
            long sent = 0;
            int sequence = 0;
            // A do-while sends one chunk even for an empty body, so a zero-length transfer still
            // delivers its total and hash.
            do
            {
                int count = (int)Math.Min(buffer.Length, total - sent);
                await input.ReadExactlyAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                digest.AppendData(buffer.AsSpan(0, count));
                sent += count;
                // The hash goes only on the chunk whose count reaches the total, marking it as the
                // last.
                byte[]? finalSha256 = sent == total ? digest.GetHashAndReset() : null;
                await send(new BlobChunkMessage(epoch, requestId, transferId, sequence++,
                    total, buffer[..count], finalSha256), token).ConfigureAwait(false);
            } while (sent < total);
        }
        finally
        {
            buffered?.Dispose();
        }
    }

    public void Dispose()
    {
        hash.Dispose();
        stream.Dispose();
    }
}
