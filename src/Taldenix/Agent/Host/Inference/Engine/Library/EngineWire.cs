using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Taldenix.Agent.Host.Inference.Engine.Protocol;
using Taldenix.Inference.Common;
using Taldenix.Inference.Common.Decision;
using Taldenix.Inference.Common.Embedding;
using Taldenix.Inference.Common.Image;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Media;

namespace Taldenix.Agent.Host.Inference.Engine.Library;

/// <summary>
/// Renders a single inference operation as a self-describing object, so a request, its events
/// and its result can cross the boundary to an engine process. The engine uses it to read a
/// request and write its events and its result; the host uses the same methods to write a
/// request and to read the replies.
///
/// A request or event is an object with "kind" naming a registered type and "request" or
/// "event" holding that type in the library's canonical JSON form. Results and capabilities
/// are written in that form directly; an embedding reply carries either its result or its
/// over-limit refusal.
/// </summary>
public static class EngineWire
{
    /// <summary>The kind naming a language model request, streamed reply, or result.</summary>
    public const string LlmKind = "llm";

    /// <summary>The kind naming a decision request or result.</summary>
    public const string DecisionKind = "decision";

    /// <summary>The kind naming an image request, progress event, or result.</summary>
    public const string ImageKind = "image";

    /// <summary>The kind naming an embedding request or result.</summary>
    public const string EmbedKind = "embed";

    /// <summary>
    /// Renders a request as the object the host sends as one engine command's parameters.
    /// </summary>
    public static JsonElement WriteRequest(LlmInferenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A request that carries resource access is refused here rather than serialized, and the
        // message names that refusal as an invalid request.
        if (request.Resources is not null)
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest,
                "A request to an engine process cannot carry resource access.");
        }

        return Envelope(
            LlmKind,
            "request",
            writer => { JsonSerializer.Serialize(writer, request, InferenceJson.LlmRequest); });
    }

    /// <summary>Reads back a request written by <see cref="WriteRequest(LlmInferenceRequest)"/>.</summary>
    public static LlmInferenceRequest ReadRequest(JsonElement request)
    {
        var (kind, body) = Open(request, "request");
        if (kind != LlmKind)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"This engine does not run '{kind}' requests.");

        try
        {
            return JsonSerializer.Deserialize(body, InferenceJson.LlmRequest)
                   ?? throw new InferenceException(InferenceFailureCode.InvalidRequest, "The engine run request is empty.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest, "The engine run request is not a request the library reads.", e);
        }
    }

    /// <summary>
    /// Reads a request's kind, before anything in it is known to be readable — a process serving
    /// several kinds dispatches on this and reads the body second.
    /// </summary>
    public static string ReadKind(JsonElement request) => Open(request, "request").Item1;

    /// <summary>
    /// Renders a decision request as the object the host sends as one engine command's
    /// parameters — the kind-tagged mirror of <see cref="WriteRequest(LlmInferenceRequest)"/>.
    /// </summary>
    public static JsonElement WriteRequest(DecisionInferenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Envelope(
            DecisionKind,
            "request",
            writer => { JsonSerializer.Serialize(writer, request, InferenceJson.DecisionRequest); });
    }

    /// <summary>Reads back a request written by <see cref="WriteRequest(DecisionInferenceRequest)"/>.</summary>
    public static DecisionInferenceRequest ReadDecisionRequest(JsonElement request)
    {
        var (kind, body) = Open(request, "request");
        if (kind != DecisionKind)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"This engine does not run '{kind}' requests as decisions.");

        try
        {
            return JsonSerializer.Deserialize(body, InferenceJson.DecisionRequest)
                   ?? throw new InferenceException(InferenceFailureCode.InvalidRequest, "The engine run request is empty.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest, "The engine run request is not a request the library reads.", e);
        }
    }

    /// <summary>
    /// The refusal for a reference the far side cannot open — a resource id is the host's
    /// private table, and on the far side of the wire it names nothing.
    /// </summary>
    public static void CheckRequest(ImageGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Any single resource reference refuses the whole request before anything is written, so
        // no batch is opened for a request that would be refused.
        if (request.References.Any(static reference => reference is ResourceMediaSource))
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest,
                "An image request to an engine process cannot carry a resource reference; " +
                    "send the image bytes instead.");
        }
    }

    /// <summary>
    /// Renders an image request, spilling each in-band payload it carries to
    /// <paramref name="frames"/> and putting a reference in its place.
    /// </summary>
    public static JsonElement WriteRequest(ImageGenerationRequest request, EngineFrames? frames = null)
    {
        CheckRequest(request);

        // The envelope is written inside the framed scope so the request's buffers spill to the
        // batch; with no frames the callback receives null and serializes with the plain type
        // info.
        var framed = Framed.Write(frames, _ => Envelope(
            ImageKind,
            "request",
            writer => { JsonSerializer.Serialize(writer, request, _?.ImageRequest ?? InferenceJson.ImageRequest); }));

        return framed;
    }

    /// <summary>
    /// Reads back a request, lazily reading whatever frames it referenced.
    /// </summary>
    public static ImageGenerationRequest ReadImageRequest(JsonElement request, EngineFrames? frames = null)
    {
        var (kind, body) = Open(request, "request");
        if (kind != ImageKind)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"This engine does not run '{kind}' requests as image generation.");

        try
        {
            return Framed.Read(
                frames,
                framed => JsonSerializer.Deserialize(body, framed?.ImageRequest ?? InferenceJson.ImageRequest))
                   ?? throw new InferenceException(InferenceFailureCode.InvalidRequest, "The engine run request is empty.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest, "The engine run request is not a request the library reads.", e);
        }
    }

    /// <summary>Renders an image progress event as an object carrying its event kind and body.</summary>
    public static JsonElement WriteEvent(ImageGenerationProgress progress)
    {
        return Envelope(
            "image-progress",
            "event",
            writer => { JsonSerializer.Serialize(writer, progress, InferenceJson.ImageProgress); });
    }

    /// <summary>
    /// Reads back a single image progress event if it is one, otherwise denies it so the caller
    /// falls to <see cref="TryReadEvent"/>, whose dictionary knows nothing of this kind.
    /// </summary>
    public static bool TryReadImageProgress(
        JsonElement written,
        out ImageGenerationProgress progress,
        out string kind)
    {
        var (eventKind, body) = Open(written, "event");
        kind = eventKind;

        // Any other kind returns false without reading the body, so the same envelope can then be
        // given to TryReadEvent.
        if (eventKind != "image-progress")
        {
            progress = default;
            return false;
        }

        progress = Read(body, InferenceJson.ImageProgress, "image progress event");
        return true;
    }

    /// <summary>
    /// Renders a stream event as an object carrying its event kind and its body in the library's
    /// canonical form; <c>false</c> for an event type the wire does not know.
    /// </summary>
    public static bool TryWriteEvent(LlmStreamEvent item, out JsonElement written)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Lookup is by the event's exact runtime type, so a subclass of a registered event type is
        // not found and the method returns false.
        if (!ByType.TryGetValue(item.GetType(), out var kind))
        {
            written = default;
            return false;
        }

        written = Envelope(kind.Name, "event", writer => { JsonSerializer.Serialize(writer, item, kind.Info); });
        return true;
    }

    /// <summary>
    /// Reads back a stream event written by <see cref="TryWriteEvent"/>.
    /// </summary>
    public static bool TryReadEvent(
        JsonElement written,
        [NotNullWhen(true)] out LlmStreamEvent? item,
        out string kind)
    {
        var (eventKind, body) = Open(written, "event");
        kind = eventKind;

        // An unknown kind is reported as false rather than thrown, so a reader can skip events it
        // does not know, or try TryReadImageProgress first.
        if (!ByName.TryGetValue(eventKind, out var descriptor))
        {
            item = null;
            return false;
        }

        try
        {
            item = (LlmStreamEvent?)JsonSerializer.Deserialize(body, descriptor.Info)
                   ?? throw new InferenceException(InferenceFailureCode.ProtocolFailure, $"The engine sent an empty '{eventKind}' event.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.ProtocolFailure, $"The engine sent a '{eventKind}' event the library cannot read.", e);
        }

        return true;
    }

    /// <summary>The event kind of an event of this type, or null if the wire does not know it.</summary>
    internal static string? KindOf(Type type)
    {
        return ByType.TryGetValue(type, out var kind) ? kind.Name : null;
    }

    /// <summary>Renders a result in the library's canonical form.</summary>
    public static JsonElement WriteResult(LlmInferenceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return JsonSerializer.SerializeToElement(result, InferenceJson.LlmResult);
    }

    /// <summary>Reads back a result written by <see cref="WriteResult(LlmInferenceResult)"/>.</summary>
    public static LlmInferenceResult ReadResult(JsonElement result) =>
        Read(result, InferenceJson.LlmResult, "result");

    /// <summary>Renders a decision result in the library's canonical form.</summary>
    public static JsonElement WriteResult(DecisionInferenceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return JsonSerializer.SerializeToElement(result, InferenceJson.DecisionResult);
    }

    /// <summary>Reads back a decision result written by <see cref="WriteResult(DecisionInferenceResult)"/>.</summary>
    public static DecisionInferenceResult ReadDecisionResult(JsonElement result) =>
        Read(result, InferenceJson.DecisionResult, "decision result");

    /// <summary>
    /// Renders an image result, spilling each locator's in-band payload to
    /// <paramref name="frames"/> and putting a frame reference in its place.
    /// </summary>
    public static JsonElement WriteResult(ImageGenerationResult result, EngineFrames? frames = null)
    {
        ArgumentNullException.ThrowIfNull(result);

        return Framed.Write(frames, framed =>
            JsonSerializer.SerializeToElement(result, framed?.ImageResult ?? InferenceJson.ImageResult));
    }

    /// <summary>
    /// Reads back an image result, lazily reading whatever frames its locators referenced.
    /// </summary>
    public static ImageGenerationResult ReadImageResult(JsonElement result, EngineFrames? frames = null) =>
        Framed.Read(frames, framed => Read(result, framed?.ImageResult ?? InferenceJson.ImageResult, "image result"));

    /// <summary>Renders capabilities in the library's canonical form.</summary>
    public static JsonElement WriteCapabilities(LlmCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        return JsonSerializer.SerializeToElement(capabilities, InferenceJson.LlmCapabilities);
    }

    /// <summary>Reads back capabilities written by <see cref="WriteCapabilities(LlmCapabilities)"/>.</summary>
    public static LlmCapabilities ReadCapabilities(JsonElement capabilities) =>
        Read(capabilities, InferenceJson.LlmCapabilities, "capability declaration");

    /// <summary>
    /// Renders an embedding request as the object the host sends as one engine command's
    /// parameters.
    /// </summary>
    public static JsonElement WriteRequest(EmbeddingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Envelope(
            EmbedKind,
            "request",
            writer => { JsonSerializer.Serialize(writer, request, InferenceJson.EmbeddingRequest); });
    }

    /// <summary>Reads back a request written by <see cref="WriteRequest(EmbeddingRequest)"/>.</summary>
    public static EmbeddingRequest ReadEmbeddingRequest(JsonElement request)
    {
        var (kind, body) = Open(request, "request");
        if (kind != EmbedKind)
            throw new InferenceException(InferenceFailureCode.UnsupportedFeature, $"This engine does not run '{kind}' requests as embeddings.");

        try
        {
            return JsonSerializer.Deserialize(body, InferenceJson.EmbeddingRequest)
                   ?? throw new InferenceException(InferenceFailureCode.InvalidRequest, "The engine run request is empty.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.InvalidRequest, "The engine run request is not a request the library reads.", e);
        }
    }

    /// <summary>Renders an embedding result as the reply's "result" member.</summary>
    public static JsonElement WriteResult(EmbeddingResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return Reply(writer =>
        {
            writer.WritePropertyName("result");
            JsonSerializer.Serialize(writer, result, InferenceJson.EmbeddingResult);
        });
    }

    /// <summary>
    /// Renders the deterministic refusal of over-long inputs as the reply's "overLimit" member,
    /// so the far side can raise it again as its named exception and see which inputs were refused.
    /// </summary>
    public static JsonElement WriteOverLimit(EmbeddingInputTooLongException refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        return Reply(writer =>
        {
            writer.WriteStartObject("overLimit");
            writer.WritePropertyName("inputs");
            JsonSerializer.Serialize(
                writer,
                refusal.Inputs.ToArray(),
                InferenceJson.EmbeddingOverLimitInputs);
            writer.WriteNumber("maximumInputTokens", refusal.MaximumInputTokens);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Reads back the embedding reply: the result, or the deterministic refusal as its named
    /// exception.
    /// </summary>
    public static EmbeddingResult ReadEmbeddingResult(JsonElement reply)
    {
        if (reply.ValueKind == JsonValueKind.Object &&
            reply.TryGetProperty("result", out var result))
        {
            return Read(result, InferenceJson.EmbeddingResult, "embedding result");
        }

        // A result member takes precedence over an over-limit member. The refusal is raised only
        // when "overLimit" is an object with "inputs" and an integer "maximumInputTokens" in Int32
        // range; any other shape falls through to the serialization failure.
        if (reply.ValueKind == JsonValueKind.Object &&
            reply.TryGetProperty("overLimit", out var overLimit) &&
            overLimit.ValueKind == JsonValueKind.Object &&
            overLimit.TryGetProperty("inputs", out var inputs) &&
            overLimit.TryGetProperty("maximumInputTokens", out var maximum) &&
            maximum.TryGetInt32(out var maximumInputTokens))
        {
            throw new EmbeddingInputTooLongException(
                Read(inputs, InferenceJson.EmbeddingOverLimitInputs, "over-limit input list"),
                maximumInputTokens);
        }

        throw new InferenceException(
            InferenceFailureCode.ProtocolFailure,
            "The engine sent an embedding reply with neither a result nor an over-limit refusal.");
    }

    /// <summary>Renders embedding capabilities in the library's canonical form.</summary>
    public static JsonElement WriteCapabilities(EmbeddingCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        return JsonSerializer.SerializeToElement(capabilities, InferenceJson.EmbeddingCapabilities);
    }

    /// <summary>
    /// Reads back embedding capabilities written by
    /// <see cref="WriteCapabilities(EmbeddingCapabilities)"/>.
    /// </summary>
    public static EmbeddingCapabilities ReadEmbeddingCapabilities(JsonElement capabilities) =>
        Read(capabilities, InferenceJson.EmbeddingCapabilities, "embedding capability declaration");

    /// <summary>
    /// Renders an object whose members the callback writes, the framing of an embedding reply.
    /// </summary>
    private static JsonElement Reply(Action<Utf8JsonWriter> members)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            members(writer);
            writer.WriteEndObject();
        }

        // The same flush, parse and clone order as Envelope: the element returned must not depend
        // on the document disposed here.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>Renders decision capabilities in the library's canonical form.</summary>
    public static JsonElement WriteCapabilities(DecisionCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        return JsonSerializer.SerializeToElement(capabilities, InferenceJson.DecisionCapabilities);
    }

    /// <summary>Reads back capabilities written by <see cref="WriteCapabilities(DecisionCapabilities)"/>.</summary>
    public static DecisionCapabilities ReadDecisionCapabilities(JsonElement capabilities) =>
        Read(capabilities, InferenceJson.DecisionCapabilities, "decision capability declaration");

    /// <summary>Renders image capabilities in the library's canonical form.</summary>
    public static JsonElement WriteCapabilities(ImageCapabilities capabilities)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        return JsonSerializer.SerializeToElement(capabilities, InferenceJson.ImageCapabilities);
    }

    /// <summary>Reads back capabilities written by <see cref="WriteCapabilities(ImageCapabilities)"/>.</summary>
    public static ImageCapabilities ReadImageCapabilities(JsonElement capabilities) =>
        Read(capabilities, InferenceJson.ImageCapabilities, "image capability declaration");

    /// <summary>
    /// Reads a value the far side sent, turning an empty or unreadable one into a serialization
    /// failure.
    /// </summary>
    private static T Read<T>(JsonElement value, JsonTypeInfo<T> info, string what)
    {
        try
        {
            // A JSON null deserializes to null here and is reported as an empty value rather than
            // returned.
            return JsonSerializer.Deserialize(value, info)
                   ?? throw new InferenceException(
                       InferenceFailureCode.ProtocolFailure, $"The engine sent an empty {what}.");
        }
        catch (JsonException e)
        {
            throw new InferenceException(
                InferenceFailureCode.ProtocolFailure, $"The engine sent a {what} the library cannot read.", e);
        }
    }

    /// <summary>
    /// Renders a `{ kind, member }` object, the one framing both messages use.
    /// </summary>
    private static JsonElement Envelope(string kind, string member, Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", kind);
            writer.WritePropertyName(member);
            body(writer);
            writer.WriteEndObject();
        }

        // The writer is disposed, and so flushed, before the buffer is parsed, and the root is
        // cloned so the returned element outlives the disposed document.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// <summary>Splits a `{ kind, member }` object into its kind and body.</summary>
    private static (string Kind, JsonElement Body) Open(JsonElement envelope, string member)
    {
        // A missing or non-string kind, a non-object value, or a missing body member all fail
        // here. A malformed request is reported as an invalid request; a malformed event is
        // reported as a serialization failure from the far side.
        if (envelope.ValueKind != JsonValueKind.Object ||
            !envelope.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String ||
            !envelope.TryGetProperty(member, out var body))
        {
            throw new InferenceException(
                member == "request" ? InferenceFailureCode.InvalidRequest : InferenceFailureCode.ProtocolFailure,
                $"The engine {member} is not a kind and {member} envelope.");
        }

        // The kind was checked to be a JSON string, so GetString does not return null here.
        return (kind.GetString()!, body);
    }

    /// <summary>
    /// One event kind the wire carries: its event kind and its body in the canonical form.
    /// </summary>
    private sealed record EventKind(string Name, Type Type, JsonTypeInfo Info);

    /// <summary>
    /// Every event kind the wire carries.
    /// </summary>
    private static readonly IReadOnlyList<EventKind> Kinds = new[]
    {
        new EventKind("text-delta", typeof(LlmTextDeltaEvent), InferenceJson.TextDelta),
        new EventKind("reasoning-delta", typeof(LlmReasoningDeltaEvent), InferenceJson.ReasoningDelta),
        new EventKind("refusal-delta", typeof(LlmRefusalDeltaEvent), InferenceJson.RefusalDelta),
        new EventKind("activity", typeof(LlmActivityEvent), InferenceJson.Activity),
        new EventKind("tool-call-started", typeof(LlmToolCallStartedEvent), InferenceJson.ToolCallStarted),
        new EventKind("tool-call-arguments-delta", typeof(LlmToolCallArgumentsDeltaEvent), InferenceJson.ToolCallArgumentsDelta),
        new EventKind("tool-call", typeof(LlmToolCallCompletedEvent), InferenceJson.ToolCallCompleted),
        new EventKind("structured-output-snapshot", typeof(LlmStructuredOutputSnapshotEvent), InferenceJson.StructuredOutputSnapshot),
        new EventKind("usage-delta", typeof(LlmUsageDeltaEvent), InferenceJson.UsageDelta),
        new EventKind("citation", typeof(LlmCitationEvent), InferenceJson.LlmCitationEvent),
        new EventKind("hosted-tool-call-started", typeof(LlmHostedToolCallStartedEvent), InferenceJson.LlmHostedToolCallStartedEvent),
        new EventKind("hosted-tool-call-progress", typeof(LlmHostedToolCallProgressEvent), InferenceJson.LlmHostedToolCallProgressEvent),
        new EventKind("hosted-tool-call", typeof(LlmHostedToolCallCompletedEvent), InferenceJson.LlmHostedToolCallCompletedEvent),
        new EventKind("shell-call", typeof(LlmShellCallEvent), InferenceJson.LlmShellCallEvent),
    };

    /// <summary>
    /// Maps an event type to its wire event kind.
    /// </summary>
    private static readonly Dictionary<Type, EventKind> ByType = Kinds.ToDictionary(kind => kind.Type);

    /// <summary>
    /// Maps a wire event kind back to its descriptor, the reading side of the same one-to-one
    /// mapping as <see cref="ByType"/>.
    /// </summary>
    private static readonly Dictionary<string, EventKind> ByName = Kinds.ToDictionary(kind => kind.Name, StringComparer.Ordinal);

    /// <summary>
    /// The image request and result rebound so their byte buffers travel as frame references
    /// while a framed message is written or read; outside one, the wire is unchanged.
    /// </summary>
    private sealed class Framed
    {
        /// <summary>
        /// The frames this thread reads and the batch it writes, if any.
        /// </summary>
        [ThreadStatic]
        private static FramedScope? current;

        /// <summary>
        /// The rebound type infos are built once, on first framed use, and shared across threads;
        /// what differs per thread is only the scope the converter consults.
        /// </summary>
        private static readonly Lazy<Framed> Instance = new(static () => new Framed());

        private Framed()
        {
            var baseInfo = InferenceJson.ImageRequest;
            var baseOptions = baseInfo.Options;

            // Inside a message the buffers travel as references, so the buffer type's converter
            // — which would carry the bytes in-band — is wrapped by one that spills them to
            // frames inside a message and defers to it outside one.
            var inline = (JsonConverter<System.ReadOnlyMemory<byte>>?)
                baseOptions.GetConverter(typeof(System.ReadOnlyMemory<byte>))!;

            var options = new JsonSerializerOptions(baseOptions)
            {
                TypeInfoResolver = baseOptions.TypeInfoResolver!
                    .WithAddedModifier(info =>
                    {
                        foreach (var property in info.Properties)
                        {
                            // Only properties declared exactly as ReadOnlyMemory<byte> are
                            // rebound; a nullable or differently typed buffer property keeps its
                            // in-band form. A property's own converter, when it has one, is
                            // wrapped in preference to the shared one.
                            if (property.PropertyType == typeof(System.ReadOnlyMemory<byte>))
                                property.CustomConverter = new FrameConverter(
                                    (JsonConverter<System.ReadOnlyMemory<byte>>?)property.CustomConverter ?? inline);
                        }
                    }),
            };

            // The options are made read-only before the type infos are taken from them, so the two
            // rebound infos share one fixed configuration.
            options.MakeReadOnly();
            ImageRequest = options.GetTypeInfo<ImageGenerationRequest>();
            ImageResult = options.GetTypeInfo<ImageGenerationResult>();
        }

        /// <summary>
        /// The image request, rebound so its buffers travel as frame references.
        /// </summary>
        public JsonTypeInfo<ImageGenerationRequest> ImageRequest { get; }

        /// <summary>
        /// The image result, rebound so its locators' payloads travel as frame references.
        /// </summary>
        public JsonTypeInfo<ImageGenerationResult> ImageResult { get; }

        /// <summary>
        /// Writes under a batch, committing it once the reply and all its frames are written;
        /// unframed, this is the plain call.
        /// </summary>
        public static T Write<T>(EngineFrames? frames, Func<Framed, T> write)
        {
            if (frames is null)
                return write(null);

            // Each framed write opens its own batch, so the frames of one message are added and
            // committed together.
            using var batch = frames.Begin();

            // The previous scope is saved and restored rather than cleared, so a framed write
            // nested inside another framed read or write on the same thread leaves the outer scope
            // intact when it returns.
            var enclosing = current;
            // The scope is thread-static, so it only reaches converters that run on this thread
            // during the callback; work that continues on another thread sees no batch and writes
            // buffers in-band.
            current = new FramedScope(null, batch);
            T written;
            try
            {
                written = write(Instance.Value);
            }
            finally
            {
                current = enclosing;
            }

            // Commit runs only after the callback returns normally; if serialization throws, the
            // batch is disposed by the using without being committed.
            batch.Commit();
            return written;
        }

        /// <summary>
        /// Reads with the frames as reader, so references arriving during the read resolve.
        /// </summary>
        public static T Read<T>(EngineFrames? frames, Func<Framed, T> read)
        {
            if (frames is null)
                return read(null);

            var enclosing = current;
            // Reading sets only the frames to read from and no batch, so a buffer written during a
            // read goes in-band.
            current = new FramedScope(frames, null);
            // The callback must finish all of its deserialization before returning, because the
            // scope is restored as soon as it does and any frame reference resolved later would
            // find no frames.
            try { return read(Instance.Value); }
            finally { current = enclosing; }
        }

        /// <summary>
        /// One thread's walk: the frames being read back and the batch being written, if any.
        /// </summary>
        private sealed record FramedScope(EngineFrames? Reading, EngineFrames.EngineFrameBatch? Writing);

        /// <summary>
        /// Reads and writes a buffer as a `{ "$frame": n }` reference inside a framed message,
        /// leaving any other shape, and anything outside such a message, to the original converter.
        /// </summary>
        private sealed class FrameConverter : JsonConverter<System.ReadOnlyMemory<byte>>
        {
            private readonly JsonConverter<System.ReadOnlyMemory<byte>> inline;

            public FrameConverter(JsonConverter<System.ReadOnlyMemory<byte>> inline) => this.inline = inline;

            /// <summary>
            /// Null handling follows the wrapped converter, so wrapping changes nothing about how a
            /// JSON null for a buffer is treated.
            /// </summary>
            public override bool HandleNull => inline.HandleNull;

            public override System.ReadOnlyMemory<byte> Read(
                ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // A value that does not open an object is left to the in-band converter, so a
                // message written outside a framed scope still reads back here.
                if (reader.TokenType != JsonTokenType.StartObject)
                    return inline.Read(ref reader, typeToConvert, options);

                int? index = null;
                // The object must hold exactly one "$frame" member with a 32-bit integer value;
                // any other member, a non-number, a value out of Int32 range, or a second "$frame"
                // is rejected as an unreadable binary value.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    if (reader.TokenType != JsonTokenType.PropertyName ||
                        !reader.ValueTextEquals("$frame") ||
                        !reader.Read() ||
                        reader.TokenType != JsonTokenType.Number ||
                        !reader.TryGetInt32(out var number) ||
                        index is not null)
                    {
                        throw new JsonException("A binary value is neither base64 nor a frame reference.");
                    }

                    index = number;
                }

                if (index is not { } frame)
                    throw new JsonException("A frame reference names no frame.");

                var reading = current?.Reading ?? throw new JsonException(
                    "A frame reference arrived where no frames are read.");
                // A frame index is accepted only from the reading side set up by Framed.Read;
                // outside it a reference is rejected rather than read as bytes, so a message that
                // carries references must be read with the same frames it was written with.
                return reading.Take(frame);
            }

            public override void Write(
                Utf8JsonWriter writer, System.ReadOnlyMemory<byte> value, JsonSerializerOptions options)
            {
                var writing = current?.Writing;
                // An empty buffer is written in-band even inside a framed message, so a
                // zero-length payload never takes a frame; only non-empty buffers are spilled.
                if (writing is null || value.IsEmpty)
                {
                    inline.Write(writer, value, options);
                    return;
                }

                writer.WriteStartObject();
                // The number written is whatever the batch's Add returns for this buffer, and the
                // reader hands that same number to Take, so both sides must agree on the numbering
                // the batch assigns.
                writer.WriteNumber("$frame", writing.Add(value));
                writer.WriteEndObject();
            }
        }
    }
}
