/*
 * Encodes and decodes the length-prefixed frames that carry service messages over a stream, and
 * reads, writes and checks the service.json discovery identity. ServiceFrameCodec.WriteAsync
 * writes blob chunks in a fixed binary layout and every other message as bounded JSON. ReadAsync
 * reverses this after checking the length prefix and the kind byte, so both directions share one
 * cap of 1 MiB of payload plus the kind byte. Both paths run the same chunk and deadline checks,
 * so a message the writer refuses is also refused when read. Bad frames mostly surface as
 * InvalidDataException, while a stream that ends mid-frame fails inside ReadExactlyAsync.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldenix.LocalServices.Contracts;
using Microsoft.Win32.SafeHandles;

namespace Taldenix.LocalServices;

/// <summary>
/// Outcome of a service operation: a status plus an optional body stream, revision and error;
/// nothing here ties particular optional fields to a particular status.
/// </summary>
public sealed record ServiceOperationResult(
	ServiceResultStatus Status,
	Stream? Body = null,
	long? Revision = null,
	ServiceError? Error = null);

/// <summary>
/// Connection, request and remaining time are read from the lease on every access rather than
/// captured once in the constructor.
/// </summary>
public sealed class ServiceRequestContext {
	private readonly ServiceOperationLease lease;

	internal ServiceRequestContext(ServiceOperationLease lease, Stream body) {
		this.lease = lease;
		Body = body;
	}

	public Guid ConnectionId => lease.ConnectionId;

	public RequestMessage Request => lease.Request;

	public TimeSpan RemainingTime => lease.RemainingTime;

	public Stream? Body { get; }

	/// <summary>
	/// Re-read from lease.CanPublish on each access, so a value checked earlier can differ from the
	/// current one.
	/// </summary>
	public bool IsCurrent => lease.CanPublish;
}

public sealed record ServiceDiscovery(
	ServiceFamily Service,
	int ProtocolVersion,
	Guid Epoch,
	Guid StoreId,
	string BuildDigest,
	string LayoutId) {
	/// <summary>
	/// Derived from Epoch in "N" format, which is 32 lowercase hex digits with no hyphens, followed
	/// by ".key"; JsonIgnore keeps it out of service.json so only the six constructor values are
	/// stored.
	/// </summary>
	[JsonIgnore]
	public string CapabilityName => $"{Epoch:N}.key";
}

internal static class ServiceDiscoveryMetadata {
	internal const string FileName = "service.json";

	private const int BuildDigestLength = 64;

	/// <summary>
	/// Property names must match the Web camelCase form exactly, and unknown or repeated
	/// properties, missing constructor arguments and nulls in non-nullable members all fail
	/// deserialization.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) {
		RespectRequiredConstructorParameters = true,
		RespectNullableAnnotations = true,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		AllowDuplicateProperties = false,
		PropertyNameCaseInsensitive = false,
	};

	/// <summary>
	/// A null array returns null; JSON "null" throws InvalidDataException, and malformed JSON
	/// throws the serializer's JsonException, which is not wrapped here.
	/// </summary>
	internal static ServiceDiscovery? Read(byte[]? bytes) {
		if (bytes == null) {
			return null;
		}
		var discovery = JsonSerializer.Deserialize<ServiceDiscovery>(bytes, Options)
			?? throw new InvalidDataException("The discovery file has no service identity.");
		Validate(discovery);
		return discovery;
	}

	/// <summary>
	/// Validating before serializing means an identity that Read would reject is never written.
	/// </summary>
	internal static byte[] Serialize(ServiceDiscovery discovery) {
		Validate(discovery);
		return JsonSerializer.SerializeToUtf8Bytes(discovery, Options);
	}

	/// <summary>
	/// The null-conditional makes a null BuildDigest compare unequal to 64, so the All call after
	/// it never sees null; the digest must be exactly 64 hex digits in either case, and
	/// IsNullOrWhiteSpace likewise guards LayoutId before its length and control-character checks.
	/// </summary>
	internal static void Validate(ServiceDiscovery discovery) {
		if (!Enum.IsDefined(discovery.Service)
			|| discovery.ProtocolVersion < 1
			|| discovery.Epoch == Guid.Empty
			|| discovery.StoreId == Guid.Empty
			|| discovery.BuildDigest?.Length != BuildDigestLength
			|| !discovery.BuildDigest.All(Uri.IsHexDigit)
			|| string.IsNullOrWhiteSpace(discovery.LayoutId)
			|| discovery.LayoutId.Length > 128
			|| discovery.LayoutId.Any(char.IsControl)) {
			throw new InvalidDataException("The discovery identity is invalid.");
		}
	}
}

/// <summary>
/// Declares file and directory operations with no implementation here; concrete subclasses supply
/// every member.
/// </summary>
internal abstract class ServiceFileSystem {
	internal abstract ServiceDirectory OpenPrivateDirectory(string path);
	internal abstract ServiceDirectory OpenExistingPrivateDirectory(string path);
	internal abstract SafeFileHandle Open(string path, bool directory);
	internal abstract void InspectPrivate(SafeFileHandle handle, bool directory, bool readOnly = false, bool executable = false);
	internal abstract bool IsExecutable(string path);
	internal abstract FileStream CreateFile(string path);
	internal abstract void SyncFile(FileStream file);
	internal abstract void FlushDevice(FileStream file);
	internal abstract void CreateDirectory(string path);
	internal abstract void Seal(string path, bool executable);
	internal abstract void RemoveTree(string path);
	internal abstract IServicePackageLease AdoptLaunchLease(
		ServiceDirectory leases,
		string digest,
		string cachePath
	);
}

internal abstract class ServiceDirectory : IDisposable {
	internal abstract string Path { get; }
	internal abstract byte[]? ReadPrivateFile(string name, int? maximumBytes = null);
	internal abstract bool HasPrivateFile(string name);
	internal abstract void RemovePrivateFile(string name);
	internal abstract void PublishPrivateFile(string name, ReadOnlySpan<byte> bytes, int? maximumBytes = null);
	internal abstract IServicePackageLease? TryAcquire(string name, bool shared = false);
	internal abstract bool IsLeaseHeld(string name);
	internal abstract void PublishDirectory(string temporaryName, string finalName);
	public abstract void Dispose();
}

/*
 * A frame is a four-byte length, one kind byte, and a UTF-8 JSON message or a
 * fixed chunk header.  Messages and blob chunks share one frame bound, which
 * keeps a single oversized frame from exhausting memory.
 */
/*
 * JSON is deserialized from the complete bounded frame buffer rather than a network stream.  Unknown and
 * duplicate elements are data corruption.
 */
public static class ServiceFrameCodec {
	private const byte MessageKind = 0;
	private const byte ChunkKind = 1;
	private const int GuidBytes = 16;
	private const int DigestBytes = 32;
	/// <summary>
	/// Three Guids at 16 bytes each (epoch, request, transfer), a 4-byte sequence, an 8-byte total
	/// and a 1-byte final flag: 48 + 4 + 8 + 1 = 61 bytes.
	/// </summary>
	private const int ChunkHeaderBytes = GuidBytes * 3 + sizeof(int) + sizeof(long) + 1;
	private const int MaximumFrameBytes = 1024 * 1024;
	/// <summary>
	/// 1,048,576 − 61 − 32 = 1,048,483 bytes, so a final chunk with its digest still fits in one
	/// frame payload.
	/// </summary>
	private const int MaximumChunkBytes = MaximumFrameBytes - ChunkHeaderBytes - DigestBytes;

	private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

	public static async ValueTask<ServiceMessage?> ReadAsync(
		Stream stream,
		CancellationToken cancellationToken = default
	) {
		ArgumentNullException.ThrowIfNull(stream);
		var prefix = new byte[sizeof(uint) + sizeof(byte)];
		// The first byte is read alone so that an end of stream before any frame returns null; an
		// end after that byte makes ReadExactlyAsync throw instead.
		var first = await stream.ReadAsync(prefix.AsMemory(0, 1), cancellationToken).ConfigureAwait(false);
		if (first == 0) {
			return null;
		}
		await stream.ReadExactlyAsync(prefix.AsMemory(1), cancellationToken).ConfigureAwait(false);
		// The little-endian length counts the kind byte plus the payload, not the four length
		// bytes themselves.
		var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(prefix);
		// Checked before any allocation: a length of 1,048,577 gives a 1,048,576-byte payload and
		// is accepted, 1,048,578 is refused, and 2 is the smallest value because the payload must
		// hold at least one byte.
		if (length < 2 || length > MaximumFrameBytes + 1) {
			throw new InvalidDataException("The service frame length is outside the protocol limit.");
		}
		var payloadLength = (int)length - 1;
		return prefix[^1] switch {
			MessageKind => await ReadMessageAsync(stream, payloadLength, cancellationToken).ConfigureAwait(false),
			ChunkKind => await ReadChunkAsync(stream, payloadLength, cancellationToken).ConfigureAwait(false),
			_ => throw new InvalidDataException("The service frame kind is not a protocol frame kind."),
		};
	}

	/// <summary>
	/// The whole frame is built or sized before the first write, so the length prefix is always
	/// known up front.
	/// </summary>
	public static async ValueTask WriteAsync(
		Stream stream,
		ServiceMessage message,
		CancellationToken cancellationToken = default
	) {
		ArgumentNullException.ThrowIfNull(stream);
		ArgumentNullException.ThrowIfNull(message);
		cancellationToken.ThrowIfCancellationRequested();
		if (message is BlobChunkMessage chunk) {
			ValidateChunk(chunk);
			var digestOffset = ChunkHeaderBytes;
			var prefix = new byte[
				sizeof(uint) + sizeof(byte) + ChunkHeaderBytes + (chunk.FinalSha256 == null ? 0 : DigestBytes)
			];
			// The length counts everything after the four length bytes; a final chunk with 100
			// data bytes gives 1 + 61 + 32 + 100 = 194.
			WritePrefix(prefix, prefix.Length - sizeof(uint) + chunk.Data.Length, 1);
			var header = prefix.AsSpan(sizeof(uint) + sizeof(byte));
			chunk.Epoch.TryWriteBytes(header[..GuidBytes]);
			chunk.RequestId.TryWriteBytes(header[GuidBytes..(GuidBytes * 2)]);
			chunk.TransferId.TryWriteBytes(header[(GuidBytes * 2)..(GuidBytes * 3)]);
			System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header[(GuidBytes * 3)..], chunk.Sequence);
			System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(
				header[((GuidBytes * 3) + sizeof(int))..],
				chunk.TotalBytes
			);
			// The flag is the last header byte, and the digest follows it, which is the order in
			// which ReadChunkAsync reads them.
			header[ChunkHeaderBytes - 1] = (byte)(chunk.FinalSha256 == null ? 0 : 1);
			chunk.FinalSha256?.CopyTo(header[digestOffset..]);
			await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
			await stream.WriteAsync(chunk.Data, cancellationToken).ConfigureAwait(false);
			return;
		}

		// Checked before serializing so a message with a negative deadline never reaches the
		// stream.
		ValidateDeadline(message);
		using var body = new FrameBuffer();
		JsonSerializer.Serialize(body, message, JsonOptions);
		var jsonPrefix = new byte[sizeof(uint) + sizeof(byte)];
		// The buffer is capped, so the narrowing cast cannot overflow or break this frame's size contract.
		WritePrefix(jsonPrefix, checked((int)body.Length + 1), MessageKind);
		await stream.WriteAsync(jsonPrefix, cancellationToken).ConfigureAwait(false);
		// GetBuffer avoids a copy and is sliced to Length because the underlying array can be
		// larger than the written bytes.
		await stream.WriteAsync(body.GetBuffer().AsMemory(0, (int)body.Length), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Any write that would carry Position past MaximumFrameBytes is refused, so oversized JSON
	/// fails during serialization, and the cap equals the reader's payload limit.
	/// </summary>
	private sealed class FrameBuffer : MemoryStream {
		/*
		 * Serializer chunks are deliberately checked before copying.
		 */
		public override void Write(byte[] buffer, int offset, int count) {
			CheckSize(count);
			base.Write(buffer, offset, count);
		}

		public override void Write(ReadOnlySpan<byte> buffer) {
			CheckSize(buffer.Length);
			base.Write(buffer);
		}

		public override void WriteByte(byte value) {
			CheckSize(1);
			base.WriteByte(value);
		}

		private void CheckSize(int count) {
			// At Position 1,048,570 there are 6 bytes of room, so a 6-byte write passes and a
			// 7-byte write throws.
			if ((long)count > MaximumFrameBytes - Position) {
				throw new InvalidDataException("The serialized service message exceeds the frame limit.");
			}
		}
	}

	/// <summary>
	/// The payload is already bounded by ReadAsync, so it is buffered in full before parsing;
	/// JsonException is wrapped, while InvalidDataException from the null or deadline checks passes
	/// through unchanged.
	/// </summary>
	private static async ValueTask<ServiceMessage> ReadMessageAsync(
		Stream stream,
		int payloadLength,
		CancellationToken cancellationToken
	) {
		var body = new byte[payloadLength];
		await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
		try {
			var message = JsonSerializer.Deserialize<ServiceMessage>(body, JsonOptions)
				?? throw new InvalidDataException("The service frame has no message.");
			ValidateDeadline(message);
			return message;
		} catch (JsonException exception) {
			throw new InvalidDataException("The service frame is not a valid protocol message.", exception);
		}
	}

	private static async ValueTask<BlobChunkMessage> ReadChunkAsync(
		Stream stream,
		int payloadLength,
		CancellationToken cancellationToken
	) {
		if (payloadLength < ChunkHeaderBytes) {
			throw new InvalidDataException("The service blob chunk frame is shorter than its header.");
		}
		var header = new byte[ChunkHeaderBytes];
		await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
		var isFinal = header[^1];
		// The flag must be 0 or 1, and a flag of 1 needs 32 more payload bytes after the header
		// for the digest.
		if (isFinal > 1 || (isFinal == 1 && payloadLength < ChunkHeaderBytes + DigestBytes)) {
			throw new InvalidDataException("The service blob chunk header is not valid.");
		}
		var digest = isFinal == 1 ? new byte[DigestBytes] : null;
		if (digest != null) {
			await stream.ReadExactlyAsync(digest, cancellationToken).ConfigureAwait(false);
		}
		// A 1,048,576-byte payload with flag 0 yields 1,048,515 data bytes, which is above
		// MaximumChunkBytes, so ValidateChunk below rejects it even though the frame was within
		// the limit; its bytes have already been consumed from the stream.
		var dataLength = payloadLength - ChunkHeaderBytes - (digest?.Length ?? 0);
		var data = new byte[dataLength];
		await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
		var result = new BlobChunkMessage(
			new Guid(header.AsSpan(0, GuidBytes)),
			new Guid(header.AsSpan(GuidBytes, GuidBytes)),
			new Guid(header.AsSpan(GuidBytes * 2, GuidBytes)),
			System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(GuidBytes * 3)),
			System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(
				header.AsSpan((GuidBytes * 3) + sizeof(int))
			),
			data,
			digest
		);
		ValidateChunk(result);
		return result;
	}

	/// <summary>
	/// The checked cast throws OverflowException for a negative length rather than writing a
	/// wrapped value.
	/// </summary>
	private static void WritePrefix(byte[] prefix, int length, byte kind) {
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
			prefix,
			checked((uint)length)
		);
		prefix[sizeof(uint)] = kind;
	}

	/// <summary>
	/// The same check runs on write and on read; zero passes and only negative deadlines are
	/// refused.
	/// </summary>
	private static void ValidateDeadline(ServiceMessage message) {
		if (message is RequestMessage { DeadlineMilliseconds: < 0 }
			or CapabilityRequestMessage { DeadlineMilliseconds: < 0 }) {
			throw new InvalidDataException("A service deadline cannot be negative.");
		}
	}

	/// <summary>
	/// A zero-length data array passes, and a digest must be either absent or exactly 32 bytes.
	/// </summary>
	private static void ValidateChunk(BlobChunkMessage chunk) {
		if (chunk.Data == null || chunk.Data.Length > MaximumChunkBytes) {
			throw new InvalidDataException("The service blob chunk exceeds the chunk limit or has no data.");
		}
		if (chunk.FinalSha256 is { Length: not DigestBytes }) {
			throw new InvalidDataException("The service blob chunk digest is not a SHA-256 digest.");
		}
	}

	/// <summary>
	/// Shared by both directions; the four enum types are written as camelCase strings, and integer
	/// enum values are refused on read.
	/// </summary>
	private static JsonSerializerOptions CreateJsonOptions() {
		var result = new JsonSerializerOptions(JsonSerializerDefaults.Web) {
			// Top-level frame names are the public JSON protocol regardless of C# names or platform conventions.
			PropertyNameCaseInsensitive = false,
			// Each deployed binary has one protocol.  An unknown field from an older or newer peer is an error
			// rather than silently ignored.
			UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
			// Required/nullable attributes are also validated during deserialization.
			RespectRequiredConstructorParameters = true,
			RespectNullableAnnotations = true,
			AllowDuplicateProperties = false,
			// A frame-sized payload cannot legitimately require deeper messages.
			MaxDepth = 64,
			Converters = {
				new JsonStringEnumConverter<ServiceFamily>(JsonNamingPolicy.CamelCase, allowIntegerValues: false),
				new JsonStringEnumConverter<ServiceResultStatus>(JsonNamingPolicy.CamelCase, allowIntegerValues: false),
				new JsonStringEnumConverter<StoreHealth>(JsonNamingPolicy.CamelCase, allowIntegerValues: false),
				new JsonStringEnumConverter<ServiceErrorCode>(JsonNamingPolicy.CamelCase, allowIntegerValues: false),
			},
		};
		// Fills in the default type info resolver and freezes the options, so the shared static
		// instance cannot be changed after creation.
		result.MakeReadOnly(populateMissingResolver: true);
		return result;
	}
}
