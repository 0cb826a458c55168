using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taldenix.Agent.Host.Inference.Engine.Protocol;

/// <summary>
/// The inference engine's answer to binary frames, for a JSON-RPC transport.
/// </summary>
/// <remarks>
/// <para>
/// Large payloads do not travel as base64 strings inside a JSON-RPC message.
/// They are framed, and the message refers to the frames:
/// <c>{ "$frame": 12 }</c> stands where the bytes would be. This type is that
/// convention, written once, so every endpoint that speaks to the engine uses
/// the same one.
/// </para>
/// <para>
/// A message is built inside <see cref="Begin"/>'s batch: every frame it names
/// gets an id before any of them can be taken for sending.
/// </para>
/// </remarks>
public sealed class EngineFrames
{
    /// <summary>
    /// The member that means "the value is an attached frame".
    /// </summary>
    public const string ReferenceName = "$frame";

    /// <summary>
    /// Sixty-four MiB; a larger frame is refused by its length.
    /// </summary>
    public const int DefaultLimit = 64 * 1024 * 1024;

    internal const byte Tag = 0;

    internal const int HeaderLength = 9;

    /// <summary>
    /// The id of the last frame handed out.
    /// </summary>
    private int lastSent;

    private EngineFrameException? failure;

    private readonly Lock gate = new();

    private readonly Dictionary<int, ReadOnlyMemory<byte>> inbox = new();

    private readonly Queue<(int Id, ReadOnlyMemory<byte> Payload)> outbox = new();

    /// <summary>
    /// Begins an instance for one engine.
    /// </summary>
    /// <param name="limit">The largest frame either side will accept.</param>
    public EngineFrames(int limit = DefaultLimit)
    {
        // Zero or a negative limit is rejected, since it would refuse every non-empty payload.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        Limit = limit;
    }

    /// <summary>
    /// The largest frame either side of the connection will accept, the same value
    /// it was constructed with.
    /// </summary>
    public int Limit { get; }

    /// <summary>
    /// Opens a batch of outgoing frames for a message that is about to be sent;
    /// commit it once the message is complete.
    /// </summary>
    public EngineFrameBatch Begin() => new(this);

    /// <summary>
    /// Consumes a received frame.
    /// </summary>
    /// <remarks>
    /// Frames are taken once: the reference then belongs to the handler's work,
    /// and a body it keeps no longer pins the frame that carried it.
    /// </remarks>
    /// <exception cref="EngineFrameException">
    /// The frame is unknown or already taken; the message that names it was
    /// malformed.
    /// </exception>
    public ReadOnlyMemory<byte> Take(int id)
    {
        using (gate.EnterScope())
        {
            // Removing under the lock makes taking one-shot: two handlers racing for the same id
            // get the payload once and the exception once.
            if (inbox.Remove(id, out var payload))
            {
                return payload;
            }
        }

        // The throw is outside the lock so the exception is built without holding the gate.
        throw new EngineFrameException($"The message refers to frame {id}, which has not arrived or was already read.");
    }

    /// <summary>
    /// Releases the received frames a message names that the handler will never
    /// <see cref="Take"/>.
    /// </summary>
    public void Release(JsonElement value)
    {
        var ids = new List<int>();
        Collect(value, ids);
        // A message that names no frame never takes the lock.
        if (ids.Count == 0)
        {
            return;
        }

        using (gate.EnterScope())
        {
            foreach (var id in ids)
            {
                inbox.Remove(id);
            }
        }
    }

    /// <summary>
    /// Why reading failed, once it has.
    /// </summary>
    public EngineFrameException? Failure => Volatile.Read(ref failure);

    /// <summary>
    /// The frames received but not yet taken, for tests and for diagnostics.
    /// </summary>
    public int Pending
    {
        get
        {
            using (gate.EnterScope())
            {
                return inbox.Count;
            }
        }
    }

    /// <summary>
    /// Walks a parsed message and returns it with every frame reference replaced by
    /// the frame's bytes, as the base64 string a plain descriptor expects.
    /// </summary>
    /// <remarks>
    /// A value that names no frame is returned as it is.
    /// </remarks>
    public JsonElement Inline(JsonElement value)
    {
        if (!Refers(value))
        {
            return value;
        }

        // The element is re-parsed into a mutable node tree because JsonElement is read-only; only
        // messages that name a frame pay for this copy.
        var node = JsonNode.Parse(value.GetRawText())!;
        // Replace returns a value only when the root itself is a reference, so a bare { "$frame":
        // n } message becomes a base64 string rather than staying an object.
        node = Replace(node) ?? node;
        using var converted = JsonDocument.Parse(node?.ToJsonString() ?? "null");
        // Clone detaches the result from the document disposed at the end of this method, so the
        // caller's element outlives it.
        return converted.RootElement.Clone();
    }

    /// <summary>
    /// What frame a value names, if it names one.
    /// </summary>
    public static int? ReferenceOf(JsonElement value)
    {
        // Only whole numbers in Int32 range count; a fractional or oversized "$frame" value is
        // treated as ordinary data.
        return value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(ReferenceName, out var reference)
            && reference.ValueKind == JsonValueKind.Number
            && reference.TryGetInt32(out var id)
                ? id
                : null;
    }

    /// <summary>
    /// Attaches one payload and returns the id the message refers to it by.
    /// </summary>
    public int Send(ReadOnlyMemory<byte> payload)
    {
        // Disposing after Commit does nothing; if Add throws, the using discards the uncommitted
        // batch and nothing is queued.
        using var batch = Begin();
        var id = batch.Add(payload);
        batch.Commit();
        return id;
    }

    /// <summary>
    /// Takes the frames ready for the transport.
    /// </summary>
    internal (int Id, ReadOnlyMemory<byte> Payload)[] DrainOutbox()
    {
        using var scope = gate.EnterScope();
        if (outbox.Count == 0)
        {
            return [];
        }

        // Copy and clear happen under one lock, so a frame committed concurrently lands either in
        // this drain or the next, never in both or neither.
        var frames = outbox.ToArray();
        outbox.Clear();
        return frames;
    }

    /// <summary>
    /// Receives one frame read off the transport; frames are held until they are
    /// taken.
    /// </summary>
    internal void Receive(int id, ReadOnlyMemory<byte> payload)
    {
        using var scope = gate.EnterScope();
        // A repeated id is refused instead of overwriting, which would otherwise silently discard
        // a payload not yet taken.
        if (!inbox.TryAdd(id, payload))
        {
            throw new EngineFrameException($"The stream carried frame {id} twice.");
        }
    }

    /// <summary>
    /// Records why receiving stopped and drops the frames not yet taken.
    /// </summary>
    internal void Fail(EngineFrameException error)
    {
        // Only the first failure is recorded; later calls still clear the inbox but keep the
        // original cause.
        Interlocked.CompareExchange(ref failure, error, null);

        using (gate.EnterScope())
        {
            inbox.Clear();
        }
    }

    /// <summary>
    /// Ids start at 1 and are unique across all batches of this instance; a reference to 0 was
    /// therefore never issued by this side.
    /// </summary>
    private int NextId() => Interlocked.Increment(ref lastSent);

    private void Enqueue(List<(int Id, ReadOnlyMemory<byte> Payload)> frames)
    {
        using var scope = gate.EnterScope();
        foreach (var frame in frames)
        {
            outbox.Enqueue(frame);
        }
    }

    private JsonValue? Replace(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                if (obj.Count == 1 && obj.TryGetPropertyValue(ReferenceName, out var solo)
                    && solo is JsonValue soloValue && soloValue.TryGetValue<int>(out var soloId))
                {
                    // A lone "$frame" object is swapped for the base64 of its bytes; Take removes
                    // the frame, so inlining the same message twice throws on the second pass.
                    return JsonValue.Create(Convert.ToBase64String(Take(soloId).Span))!;
                }
                // Keys are copied to an array first because assigning obj[key] while enumerating
                // the object would invalidate the enumeration.
                foreach (var key in obj.Select(pair => pair.Key).ToArray())
                {
                    if (Replace(obj[key]!) is { } one)
                    {
                        obj[key] = one;
                    }
                }

                return null;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                {
                    if (Replace(array[i]!) is { } one)
                    {
                        array[i] = one;
                    }
                }

                return null;
            default:
                return null;
        }
    }

    private static bool Refers(JsonElement value)
    {
        var ids = new List<int>();
        Collect(value, ids);
        return ids.Count != 0;
    }

    private static void Collect(JsonElement value, List<int> ids)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // Once an object counts as a reference, its other members are not searched.
                // Collect accepts any object that has "$frame", while Replace requires it to be
                // the only member, so the two may disagree on objects with extra members.
                if (ReferenceOf(value) is { } id)
                {
                    ids.Add(id);
                }
                else
                {
                    foreach (var property in value.EnumerateObject())
                    {
                        Collect(property.Value, ids);
                    }
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray())
                {
                    Collect(item, ids);
                }

                break;
        }
    }

    /// <summary>
    /// Frames one outgoing message.
    /// </summary>
    /// <remarks>
    /// Enter it with a <c>using</c> bound to the serialization:
    /// <code>
    /// using var batch = frames.Begin();
    /// batch.Add(body);
    /// batch.Commit();
    /// </code>
    /// </remarks>
    public sealed class EngineFrameBatch : IDisposable
    {
        private readonly EngineFrames owner;

        private List<(int Id, ReadOnlyMemory<byte> Payload)>? frames = [];

        internal EngineFrameBatch(EngineFrames owner) => this.owner = owner;

        /// <summary>
        /// Attaches one payload, returning the id the message refers to it by.
        /// </summary>
        /// <exception cref="EngineFrameLimitException">
        /// The payload is larger than the connection accepts.
        /// </exception>
        public int Add(ReadOnlyMemory<byte> payload)
        {
            ObjectDisposedException.ThrowIf(frames is null, this);
            // The limit is checked per payload at Add, so an oversized payload fails before any id
            // is spent for it.
            if (payload.Length > owner.Limit)
            {
                throw new EngineFrameLimitException(payload.Length, owner.Limit);
            }

            // The id is drawn before the frame is queued, so the message can be serialized with it
            // while the payload stays unsent until Commit.
            var id = owner.NextId();
            frames!.Add((id, payload));
            return id;
        }

        /// <summary>
        /// Releases the frames for sending. Until this runs the frames are not
        /// queued, so the message that names them cannot be half-sent.
        /// </summary>
        public void Commit()
        {
            ObjectDisposedException.ThrowIf(frames is null, this);
            owner.Enqueue(frames!);
            // Clearing the list makes a second Commit or any later Add throw
            // ObjectDisposedException, so a batch is queued at most once.
            frames = null;
        }

        /// <summary>
        /// Discards an uncommitted batch; a committed one is unaffected, so this is
        /// safe in a <c>finally</c>.
        /// </summary>
        public void Dispose() => frames = null;
    }
}

/// <summary>
/// The stream carried bytes the protocol cannot use.
/// </summary>
public class EngineFrameException(string message) : Exception(message);

/// <summary>
/// A frame was larger than either side accepts.
/// </summary>
public sealed class EngineFrameLimitException(long length, int limit)
    : EngineFrameException($"A frame of {length} bytes exceeds the {limit} byte limit.")
{
    /// <summary>
    /// The refused frame's length.
    /// </summary>
    public long Length { get; } = length;

    /// <summary>
    /// The limit it exceeded.
    /// </summary>
    public int Limit { get; } = limit;
}
