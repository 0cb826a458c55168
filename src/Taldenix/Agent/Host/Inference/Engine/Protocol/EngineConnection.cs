using System.Buffers;
using System.Buffers.Binary;
using System.Reflection;
using System.Text.Json;
using System.IO.Pipelines;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>Composes the engine's ordinary JSON-RPC stream with the binary frames that carry a run's contract bytes.</summary>
/// <remarks>The bytes travel ahead of their control message on the same writer, so the decoder can never be waiting for a byte that has not been sent. A frame that cannot be read fails the frames it was meant for as well as the connection.</remarks>
public static class EngineConnection
{
    /// <summary>
    /// A header is the introducer byte, a big-endian frame id, then a big-endian payload length: 1
    /// + 4 + 4 = 9 bytes.
    /// </summary>
    private const int HeaderLength = 9;
    /// <summary>
    /// A zero byte can never begin a newline-delimited JSON message, so the reader can tell a frame
    /// from a message by its first byte alone.
    /// </summary>
    private const byte Introducer = 0;

    /// <summary>Opens the engine's one connection: the ordinary message stream with the binary frames it queues ahead of every message, bounded by the numbered frame's declared length.</summary>
    public static JsonRpc Create(Stream sending, Stream receiving, EngineFrames frames)
    {
        ArgumentNullException.ThrowIfNull(sending);
        ArgumentNullException.ThrowIfNull(receiving);
        ArgumentNullException.ThrowIfNull(frames);
        var formatter = new SystemTextJsonFormatter();
        // The formatter must share the SDK's serializer settings, or run payloads would not
        // round-trip between host and engine.
        Agent.Sdk.Inference.InferenceJson.Configure(formatter.JsonSerializerOptions);
        return new Connection(new FramedHandler(PipeWriter.Create(sending), PipeReader.Create(receiving), formatter, frames) { NewLine = NewLineDelimitedMessageHandler.NewLineStyle.Lf });
    }

    /// <summary>Reads a peer's error data as JSON and reports an argument the library refused as invalid parameters.</summary>
    private sealed class Connection(IJsonRpcMessageHandler handler) : JsonRpc(handler)
    {
        /// <summary>
        /// Error data arrives as raw JSON so any shape of peer detail can be read without a
        /// matching CLR type.
        /// </summary>
        protected override Type GetErrorDetailsDataType(JsonRpcError error) => typeof(JsonElement);

        /// <summary>Reports a failed conversion as a conversion failure rather than a generic fault.</summary>
        /// <remarks>An argument its parameter cannot accept surfaces as `ArgumentException`, and a declared property the payload omitted as `KeyNotFoundException`, either possibly wrapped in a `TargetInvocationException`; both are reported with their own message as invalid parameters.</remarks>
        protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
        {
            var detail = base.CreateErrorDetails(request, exception);
            // Reflection-based dispatch may wrap the real exception, so the check looks one level
            // inside before classifying it.
            var inner = exception is TargetInvocationException { InnerException: { } thrown } ? thrown : exception;
            if (inner is ArgumentException or KeyNotFoundException)
            {
                detail.Code = JsonRpcErrorCode.InvalidParams;
                detail.Message = inner.Message;
            }
            return detail;
        }
    }

    /// <summary>Interleaves framed contract bytes with the messages the contract describes.</summary>
    /// <remarks>The writer delivers queued frames ahead of the message, so a decoder whose contract was just sent is never blocked waiting for bytes. Reading turns at a frame introducer the framing layer would otherwise refuse as JSON; at any other first byte the request is the framing layer's alone, and at the end of the stream the framing layer's clean-end contract holds.</remarks>
    private sealed class FramedHandler(PipeWriter writer, PipeReader reader, IJsonRpcMessageTextFormatter formatter, EngineFrames frames)
        : NewLineDelimitedMessageHandler(writer, reader, formatter)
    {
        protected override void Write(JsonRpcMessage content, CancellationToken cancellationToken)
        {
            var output = Writer;
            // Frames queued since the last message are written first, in the same flush, so they
            // always precede the message that refers to them.
            foreach (var (identifier, payload) in frames.DrainOutbox())
            {
                var header = output.GetSpan(HeaderLength);
                header[0] = Introducer;
                // The id occupies bytes 1-4 and the length bytes 5-8; for example id 3 with 1024
                // bytes gives 00 00000003 00000400.
                BinaryPrimitives.WriteInt32BigEndian(header.Slice(1), identifier);
                BinaryPrimitives.WriteInt32BigEndian(header.Slice(5), payload.Length);
                output.Advance(HeaderLength);
                output.Write(payload.Span);
            }
            // The message follows its frames on the same writer, so its flush also carries them.
            base.Write(content, cancellationToken);
        }

        protected override async ValueTask<JsonRpcMessage?> ReadCoreAsync(CancellationToken cancellationToken)
        {
            var input = Reader;
            try
            {
                while (true)
                {
                    var readResult = await input.ReadAsync(cancellationToken).ConfigureAwait(false);
                    var buffer = readResult.Buffer;
                    // An empty, completed buffer is a clean end between messages; returning null
                    // tells the base handler the stream closed normally.
                    if (buffer.IsEmpty && readResult.IsCompleted)
                    {
                        return null;
                    }
                    if (buffer.IsEmpty)
                    {
                        input.AdvanceTo(buffer.Start);
                        continue;
                    }
                    if (buffer.First.Span[0] == Introducer)
                    {
                        // Nothing is consumed here; the frame reader reads the introducer again as
                        // part of the nine-byte header.
                        input.AdvanceTo(buffer.Start);
                        await ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    if (buffer.PositionOf((byte)'\n') is not { } message)
                    {
                        if (readResult.IsCompleted)
                        {
                            // Bytes left without a terminating newline at the end of the stream
                            // are a truncated message, not a clean end.
                            throw new EndOfStreamException();
                        }
                        // Marking everything examined makes the next read wait for more data
                        // instead of returning the same partial line.
                        input.AdvanceTo(buffer.Start, buffer.End);
                        continue;
                    }
                    var line = buffer.Slice(0, message).ToArray();
                    input.AdvanceTo(buffer.GetPosition(1, message));
                    // A trailing CR is dropped so CRLF-terminated lines parse the same as
                    // LF-terminated ones.
                    var length = line.Length > 0 && line[^1] == (byte)'\r' ? line.Length - 1 : line.Length;
                    // Blank lines are skipped rather than handed to the formatter.
                    if (length > 0)
                    {
                        return Formatter.Deserialize(new ReadOnlySequence<byte>(line, 0, length));
                    }
                }
            }
            catch (EngineFrameException failure)
            {
                // Frames waiting on this stream are failed too, so their consumers do not wait
                // forever for bytes that will never arrive.
                frames.Fail(failure);
                throw;
            }
        }

        private async ValueTask ReadFrameAsync(PipeReader input, CancellationToken cancellationToken)
        {
            var headerResult = await input.ReadAtLeastAsync(HeaderLength, cancellationToken).ConfigureAwait(false);
            var buffer = headerResult.Buffer;
            if (buffer.Length < HeaderLength)
            {
                throw new EngineFrameException("The stream ended inside a frame header.");
            }
            Span<byte> header = stackalloc byte[HeaderLength];
            buffer.Slice(0, HeaderLength).CopyTo(header);
            var identifier = BinaryPrimitives.ReadInt32BigEndian(header.Slice(1));
            var length = BinaryPrimitives.ReadInt32BigEndian(header.Slice(5));
            // Zero and negative ids are refused, so a valid frame always carries a positive id.
            if (identifier <= 0)
            {
                throw new EngineFrameException($"The stream carried a frame with the invalid id {identifier}.");
            }
            // The length is checked before allocation, so a corrupt header cannot demand an
            // arbitrarily large buffer; the cast keeps a negative length visible as a large
            // unsigned value.
            if (length < 0 || length > frames.Limit)
            {
                throw new EngineFrameLimitException((uint)length, frames.Limit);
            }
            // The header is consumed only after validation, so a refused frame leaves its header
            // unconsumed in the pipe.
            input.AdvanceTo(buffer.GetPosition(HeaderLength));
            var payload = GC.AllocateUninitializedArray<byte>(length);
            var filled = 0;
            while (filled < length)
            {
                var result = await input.ReadAsync(cancellationToken).ConfigureAwait(false);
                var rest = result.Buffer;
                // A read may return more than this frame, such as the next message; only the
                // remaining payload bytes are taken.
                var copy = (int)Math.Min(rest.Length, length - filled);
                rest.Slice(0, copy).CopyTo(payload.AsSpan(filled));
                filled += copy;
                input.AdvanceTo(rest.GetPosition(copy));
                // The end-of-stream check comes after copying, so a payload completed by the final
                // read still succeeds.
                if (filled < length && result.IsCompleted)
                {
                    throw new EngineFrameException($"The stream ended inside frame {identifier} after {filled} of {length} bytes.");
                }
            }
            // The frame is handed over only once complete; a partial payload is never delivered.
            frames.Receive(identifier, payload);
        }
    }
}
