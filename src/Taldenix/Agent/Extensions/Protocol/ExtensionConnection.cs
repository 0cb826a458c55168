using System.Buffers;
using System.IO.Pipelines;
using System.Reflection;
using System.Text.Json;
using Taldenix.Agent.Sdk;
using Taldenix.Agent.Sdk.Inference;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Taldenix.Agent.Extensions.Protocol;

/// <summary>Framing and dispatch binding for the process-extension wire protocol.</summary>
/// <remarks>
/// Carries one JSON-RPC message per newline-delimited line, with
/// <see cref="JsonRpcTargetOptions.UseSingleObjectParameterDeserialization"/> on every target
/// added through <see cref="AddTarget"/>.
/// </remarks>
public static class ExtensionConnection
{
    /// <summary>
    /// Protocol serializer options, configured like the connection's formatter and frozen
    /// read-only.
    /// </summary>
    public static JsonSerializerOptions SerializerOptions { get; } = CreateSerializerOptions();

    /// <summary>Creates a <see cref="JsonRpc"/> on a sending and a receiving stream.</summary>
    public static JsonRpc Create(Stream sending, Stream receiving)
    {
        ArgumentNullException.ThrowIfNull(sending);
        ArgumentNullException.ThrowIfNull(receiving);
        var formatter = new SystemTextJsonFormatter();
        // The formatter gets the same configuration as SerializerOptions so that payloads
        // serialized outside the connection match the wire format.
        Configure(formatter.JsonSerializerOptions);
        var handler = new LineHandler(
            PipeWriter.Create(sending), PipeReader.Create(receiving), formatter)
        {
            NewLine = NewLineDelimitedMessageHandler.NewLineStyle.Lf,
        };
        return new ProtocolConnection(handler);
    }

    /// <summary>Registers a local target, single-object deserialized.</summary>
    public static void AddTarget(JsonRpc connection, object target)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(target);
        // Single-object deserialization binds a request's params object to one method parameter
        // rather than spreading it across several.
        connection.AddLocalRpcTarget(target, new JsonRpcTargetOptions
        {
            UseSingleObjectParameterDeserialization = true,
        });
    }

    /// <summary>Builds the protocol options and freezes them read-only.</summary>
    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions();
        Configure(options);
        // Freezing prevents callers from changing the shared options; populating the resolver lets
        // them be used for serialization while read-only.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    private static void Configure(JsonSerializerOptions options)
    {
        InferenceJson.Configure(options);
    }

    // Reads one newline-delimited message at a time: the line is copied out byte-exact
    // (stopping before the newline, dropping an optional carriage return), empty lines are
    // skipped, and the bytes are handed to the formatter. An incomplete line at the end of
    // the stream is an error.
    private sealed class LineHandler(
        PipeWriter writer, PipeReader reader, IJsonRpcMessageTextFormatter formatter)
        : NewLineDelimitedMessageHandler(writer, reader, formatter)
    {
        protected override async ValueTask<JsonRpcMessage?> ReadCoreAsync(
            CancellationToken cancellationToken)
        {
            PipeReader input = Reader;
            while (true)
            {
                ReadResult read = await input.ReadAsync(cancellationToken).ConfigureAwait(false);
                ReadOnlySequence<byte> buffer = read.Buffer;
                // An empty buffer at completion is a clean end of stream; returning null ends the
                // read loop.
                if (buffer.IsEmpty && read.IsCompleted)
                {
                    return null;
                }

                SequencePosition? delimiter = buffer.PositionOf((byte)'\n');
                int length;
                if (delimiter is { } found)
                {
                    byte[] content = buffer.Slice(0, found).ToArray();
                    length = content.Length;
                    // Advancing past the newline marks this line consumed; the copy taken above
                    // stays valid after the pipe releases those bytes.
                    input.AdvanceTo(buffer.GetPosition(1, found));
                    // A CRLF line ends with a carriage return; trimming it lets LF and CRLF peers
                    // both be read.
                    if (length > 0 && content[length - 1] == (byte)'\r')
                    {
                        length--;
                    }

                    // Blank lines carry no message, so the loop reads on instead of passing an
                    // empty payload to the formatter.
                    if (length == 0)
                    {
                        continue;
                    }

                    return formatter.Deserialize(new ReadOnlySequence<byte>(content, 0, length));
                }

                // Bytes without a newline at end of stream are a truncated message, not a clean
                // close.
                if (read.IsCompleted)
                {
                    throw new EndOfStreamException();
                }

                // Examining the whole buffer while consuming nothing makes the next read wait for
                // more data instead of returning the same partial line.
                input.AdvanceTo(buffer.Start, buffer.End);
            }
        }
    }

    // Maps exceptions thrown by local targets to the protocol's error codes, carrying the
    // unwrapped exception's message.
    private sealed class ProtocolConnection(IJsonRpcMessageHandler handler) : JsonRpc(handler)
    {
        /// <summary>
        /// Error data is read as a raw JsonElement, so any shape sent by the peer is accepted
        /// without a typed binding.
        /// </summary>
        protected override Type GetErrorDetailsDataType(JsonRpcError error) => typeof(JsonElement);

        protected override JsonRpcError.ErrorDetail CreateErrorDetails(
            JsonRpcRequest request, Exception exception)
        {
            JsonRpcError.ErrorDetail details = base.CreateErrorDetails(request, exception);
            // Reflection dispatch can wrap the target's exception; the inner one decides the code
            // and supplies the message.
            Exception unwrapped = exception is TargetInvocationException target
                ? target.InnerException ?? exception
                : exception;
            // Order matters: the Failure and ApprovalRequired patterns must come before the bare
            // AgentToolExecutionException arm, which catches every other disposition as -32011.
            int? code = unwrapped switch
            {
                AgentToolExecutionException
                {
                    Disposition: ToolExecutionDisposition.Failure,
                } => -32009,
                AgentToolExecutionException
                {
                    Disposition: ToolExecutionDisposition.ApprovalRequired,
                } => -32010,
                AgentToolExecutionException => -32011,
                DuplicateRegistrationException => -32006,
                UndeclaredTopicException => -32007,
                BusPayloadException => -32008,
                UnauthorizedAccessException or ToolOperationDeniedException
                    => -32005,
                ObjectDisposedException => -32004,
                OAuthSignInRequiredException => -32012,
                ArgumentException or KeyNotFoundException => -32602,
                _ => null,
            };
            // Unmapped exceptions keep the base code and message.
            if (code is { } value)
            {
                details.Code = (JsonRpcErrorCode)value;
                details.Message = unwrapped.Message;
            }

            return details;
        }
    }
}
