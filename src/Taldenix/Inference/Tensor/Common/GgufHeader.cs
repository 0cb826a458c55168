/*
 * Parses the header of a GGUF model file into a read-only record: version, a key-to-value metadata
 * map, a tensor directory, and the offset where tensor data begins. Read goes through a fixed
 * order: magic, version, the two counts, every metadata pair, then every tensor entry. Before any
 * loop or array allocation uses a count from the file, that count and a per-element byte size go
 * to MetadataReadStream.RequireElements. ReadValue and ReadArray map each type tag to a boxed
 * scalar, a string or a typed array. Duplicate keys or tensor names make the whole read fail.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using TensorSharp.Runtime;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Parsed metadata and tensor directory from a GGUF header.</summary>
public sealed record GgufHeader(
    uint Version,
    IReadOnlyDictionary<string, object> Values,
    IReadOnlyDictionary<string, GgufTensorInfo> Tensors,
    long DataOffset,
    long FileLength)
{
    private const uint Magic = 0x46554747u;

    /// <summary>Reads the GGUF file header from a seekable stream.</summary>
    public static GgufHeader Read(Stream stream, int maximumBytes = 16 * 1024 * 1024)
    {
        // All header reads go through this wrapper, which is given the byte budget.
        using var reader = new MetadataReadStream(stream, maximumBytes);
        // leaveOpen keeps disposing the BinaryReader from also disposing the wrapper, which its
        // own using statement disposes.
        using var binary = new BinaryReader(reader, Encoding.UTF8, leaveOpen: true);
        // BinaryReader reads little-endian, so this is the first four bytes taken as one 32-bit
        // value.
        var magic = binary.ReadUInt32();
        if (magic != Magic)
            throw new InvalidDataException($"Not a GGUF file (magic: 0x{magic:X8}).");
        var version = binary.ReadUInt32();
        if (version < 2)
            throw new NotSupportedException($"GGUF version {version} is not supported.");
        var tensorCount = binary.ReadUInt64();
        var metadataCount = binary.ReadUInt64();
        // Each metadata pair has at least an 8-byte key length, a 4-byte type tag and a 1-byte
        // value, which is 13 bytes.
        MetadataReadStream.RequireElements(binary, metadataCount, 13);
        // 24 is the fixed part of one tensor entry read below: an 8-byte name length, 4-byte rank,
        // 4-byte type and 8-byte offset.
        MetadataReadStream.RequireElements(binary, tensorCount, 24);
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        for (ulong index = 0; index < metadataCount; index++)
        {
            var key = ReadString(binary);
            // The 32-bit type tag comes before the value; an unknown tag throws
            // NotSupportedException.
            var value = ReadValue(binary, (GgufValueType)binary.ReadUInt32());
            if (!values.TryAdd(key, value))
                throw new InvalidDataException("Duplicate GGUF metadata key.");
        }
        var tensors = new Dictionary<string, GgufTensorInfo>(StringComparer.Ordinal);
        for (ulong tensor = 0; tensor < tensorCount; tensor++)
        {
            var name = ReadString(binary);
            var rank = binary.ReadUInt32();
            if (rank > 4)
                throw new InvalidDataException("GGUF tensor rank exceeds the supported maximum.");
            MetadataReadStream.RequireElements(binary, rank, sizeof(ulong));
            var shape = new ulong[rank];
            for (uint dim = 0; dim < rank; dim++)
                shape[dim] = binary.ReadUInt64();
            // Object initializers run in textual order, so the type is read before the offset, as
            // the layout needs.
            var info = new GgufTensorInfo { Name = name, Shape = shape, Type = (GgmlTensorType)binary.ReadUInt32(), Offset = binary.ReadUInt64() };
            if (!tensors.TryAdd(name, info))
                throw new InvalidDataException("Duplicate GGUF tensor name.");
        }
        var aligned = reader.Position;
        // Without a general.alignment key the alignment is 32. Convert.ToInt32 accepts any numeric
        // type stored in the metadata.
        var alignment = values.TryGetValue("general.alignment", out var alignmentValue) ? Convert.ToInt32(alignmentValue, CultureInfo.InvariantCulture) : 32;
        // x & (x - 1) is zero only when x is a power of two, so 24 is rejected and 32 is accepted.
        if (alignment <= 0 || alignment > 4096 || (alignment & (alignment - 1)) != 0) throw new InvalidDataException("Invalid GGUF alignment.");
        // Rounds up to the next multiple. Example with alignment 32: position 100 gives (32 - 4) %
        // 32 = 28, so the offset is 128. Position 128 gives (32 - 0) % 32 = 0, so it stays at 128.
        var dataOffset = aligned + (alignment - aligned % alignment) % alignment;
        // FileLength is the length of the underlying stream, not of the bounded wrapper.
        return new(version, new ReadOnlyDictionary<string, object>(values), new ReadOnlyDictionary<string, GgufTensorInfo>(tensors), dataOffset, stream.Length);
    }

    private static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadUInt64();
        MetadataReadStream.RequireElements(reader, length, 1);
        // An empty string returns before ReadBytes is called.
        if (length == 0) return string.Empty;
        var bytes = reader.ReadBytes((int)length);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is caught here.
        if (bytes.Length != (int)length) throw new EndOfStreamException("The GGUF header ends inside a string.");
        return Encoding.UTF8.GetString(bytes);
    }

    private static object ReadValue(BinaryReader reader, GgufValueType type) => type switch
    {
        GgufValueType.UInt8 => reader.ReadByte(),
        GgufValueType.Int8 => reader.ReadSByte(),
        GgufValueType.UInt16 => reader.ReadUInt16(),
        GgufValueType.Int16 => reader.ReadInt16(),
        GgufValueType.UInt32 => reader.ReadUInt32(),
        GgufValueType.Int32 => reader.ReadInt32(),
        GgufValueType.Float32 => reader.ReadSingle(),
        GgufValueType.Bool => reader.ReadByte() != 0,
        GgufValueType.String => ReadString(reader),
        GgufValueType.UInt64 => reader.ReadUInt64(),
        GgufValueType.Int64 => reader.ReadInt64(),
        GgufValueType.Float64 => reader.ReadDouble(),
        GgufValueType.Array => ReadArray(reader),
        _ => throw new NotSupportedException($"Unknown GGUF value type: {type}.")
    };

    private static object ReadArray(BinaryReader reader)
    {
        var elementType = (GgufValueType)reader.ReadUInt32();
        var count = reader.ReadUInt64();
        // Minimum bytes per element. For strings this is the 8-byte length prefix. Nested arrays
        // and unknown types throw here.
        int bytes = elementType switch
        {
            GgufValueType.UInt8 or GgufValueType.Int8 or GgufValueType.Bool => 1,
            GgufValueType.UInt16 or GgufValueType.Int16 => 2,
            GgufValueType.UInt32 or GgufValueType.Int32 or GgufValueType.Float32 => 4,
            GgufValueType.UInt64 or GgufValueType.Int64 or GgufValueType.Float64 or GgufValueType.String => 8,
            _ => throw new NotSupportedException("Unsupported GGUF metadata array type.")
        };
        MetadataReadStream.RequireElements(reader, count, bytes);
        var n = (int)count;
        // Only String can reach the default arm, because the switch above has already rejected
        // every other type.
        return elementType switch
        {
            GgufValueType.UInt8 => Fill(n, reader.ReadByte),
            GgufValueType.Int8 => Fill(n, reader.ReadSByte),
            GgufValueType.UInt16 => Fill(n, reader.ReadUInt16),
            GgufValueType.Int16 => Fill(n, reader.ReadInt16),
            GgufValueType.UInt32 => Fill(n, reader.ReadUInt32),
            GgufValueType.Int32 => Fill(n, reader.ReadInt32),
            GgufValueType.Float32 => Fill(n, reader.ReadSingle),
            GgufValueType.Bool => Fill(n, () => reader.ReadByte() != 0),
            GgufValueType.UInt64 => Fill(n, reader.ReadUInt64),
            GgufValueType.Int64 => Fill(n, reader.ReadInt64),
            GgufValueType.Float64 => Fill(n, reader.ReadDouble),
            _ => Fill(n, () => ReadString(reader))
        };
    }

    private static T[] Fill<T>(int count, Func<T> read)
    {
        // read is called exactly count times in order, so elements land in file order.
        var values = new T[count];
        for (var i = 0; i < count; i++) values[i] = read();
        return values;
    }
}
