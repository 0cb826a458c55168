using System;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Agent.Host.Infrastructure;

/// <summary>
/// Reads the export's JSON tokens one 64 KiB window at a time. The reference state is carried in the reader itself,
/// so a buffer boundary in the middle of any token is still the reader's decision and not ours: when it reports that
/// more input is needed, we discard the bytes it finished with, read the next window, and resume exactly where it
/// paused.
/// </summary>
internal sealed class ExportJsonReader
{
    private const int BufferSize = 64 * 1024;
    private readonly Stream source;
    private byte[] buffer;
    private int start;
    private int end;
    private bool finished;
    private JsonReaderState state;
    private string? text;
    private long? number;
    private bool boolean;

    /// <summary>
    /// Starts reading from the export stream.
    /// </summary>
    /// <param name="export">The stream that supplies the export's UTF-8 JSON bytes.</param>
    public ExportJsonReader(Stream export)
    {
        source = export;
        buffer = new byte[BufferSize];
    }

    /// <summary>
    /// Moves to the next JSON token, reading another window whenever the token in hand straddles the buffer.
    /// </summary>
    /// <param name="cancellationToken">The token that ends the operation.</param>
    /// <returns><see langword="true"/> when a token was read; <see langword="false"/> after the document's closing token.</returns>
    internal async ValueTask<bool> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (TryRead(out var more))
            {
                return true;
            }

            if (!more)
            {
                return false;
            }

            await FillAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Gets the token that <see cref="ReadAsync"/> last produced.</summary>
    internal JsonTokenType TokenType { get; private set; }

    /// <summary>Gets the token's text; throws when the token has none.</summary>
    /// <returns>The decoded text of the current property name or string token.</returns>
    internal string GetString() =>
        text ?? throw new InvalidOperationException($"The current token is a JSON {TokenType}, not a string.");

    /// <summary>Gets the token's number as a 64-bit integer; throws when it is not one.</summary>
    /// <returns>The current number token as an <see cref="long"/>.</returns>
    internal long GetInt64() => number ?? throw new FormatException("it is not a 64-bit integer");

    /// <summary>Gets the token's boolean; throws when the token is not one.</summary>
    /// <returns><see langword="true"/> for a JSON <c>true</c> token and <see langword="false"/> for a JSON <c>false</c> token.</returns>
    internal bool GetBoolean()
    {
        if (TokenType is not (JsonTokenType.True or JsonTokenType.False))
        {
            throw new InvalidOperationException($"The current token is a JSON {TokenType}, not a boolean.");
        }

        return boolean;
    }

    /// <summary>
    /// Produces the next complete token, or <see langword="false"/> with <paramref name="more"/> set when the window
    /// runs out mid-token.
    /// </summary>
    /// <param name="more">Receives whether another window must be read before the reader can continue.</param>
    /// <returns><see langword="true"/> when a token was read; otherwise <see langword="false"/>.</returns>
    private bool TryRead(out bool more)
    {
        // The reader is a ref struct and cannot live across an await, so each call rebuilds it
        // over the unread bytes and the saved state; isFinalBlock stays false until the stream has
        // returned 0 bytes.
        var reader = new Utf8JsonReader(buffer.AsSpan()[start..end], finished, state);
        bool read;

        try
        {
            read = reader.Read();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"The export is not valid JSON: {exception.Message}", exception);
        }

        if (!read)
        {
            // An incomplete token at the window's edge also lands here; more tells the caller to
            // fill and retry rather than stop.
            more = !finished;
            // Once no more input can come, any open object or array means the document was cut
            // short.
            if (finished && reader.CurrentDepth > 0)
            {
                throw new InvalidDataException("The export ends before its document closes.");
            }

            return false;
        }

        TokenType = reader.TokenType;
        text = reader.TokenType is JsonTokenType.PropertyName or JsonTokenType.String ? reader.GetString() : null;
        // A number that does not fit in a long, such as 1.5 or 1e30, leaves this null, so GetInt64
        // throws for it.
        number = reader.TokenType is JsonTokenType.Number && reader.TryGetInt64(out var integer) ? integer : null;
        boolean = reader.TokenType is JsonTokenType.True;
        // Advancing start only after a successful read keeps a partial token in the window for
        // FillAsync to carry over.
        start += (int)reader.BytesConsumed;
        // The state must be saved after every token, or the next reader would lose the nesting
        // depth and the expected next token.
        state = reader.CurrentState;
        more = true;
        return true;
    }

    private async ValueTask FillAsync(CancellationToken cancellationToken)
    {
        // Bytes between start and end are the unfinished token; they must survive the refill.
        var carried = end - start;
        // A full window with nothing consumed means one token fills it all; without growing, the
        // read would get zero free bytes and loop forever.
        if (carried == buffer.Length)
        {
            // a single token is longer than the whole window; give it room to finish rather than looping on it forever
            Array.Resize(ref buffer, buffer.Length * 2);
        }

        // Moving the carried bytes to the front frees the tail for the read, so a 64 KiB window is
        // reused rather than grown.
        if (start > 0)
        {
            Buffer.BlockCopy(buffer, start, buffer, 0, carried);
            start = 0;
            end = carried;
        }

        var read = await source.ReadAsync(buffer.AsMemory(end), cancellationToken).ConfigureAwait(false);
        // A zero-byte read marks end of stream; the next TryRead then tells the reader this is the
        // final block.
        if (read == 0)
        {
            finished = true;
        }

        end += read;
    }
}
