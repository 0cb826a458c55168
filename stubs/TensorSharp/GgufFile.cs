// Stand-in for TensorSharp's GGUF checkpoint reader (TensorSharp is outside code that no registry
// serves): reads a GGUF file's header (version, metadata, tensor directory) for real and checks
// that the file holds every tensor's bytes; it maps no weights.
using System.Text;

namespace TensorSharp.Runtime;

public sealed class GgufFile : IDisposable
{
    private readonly long _dataEnd;
    private readonly long _length;

    public GgufFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != 0x46554747u) throw new InvalidDataException("Not a GGUF file.");
        Version = reader.ReadUInt32();
        if (Version < 2) throw new NotSupportedException($"GGUF version {Version} is not supported.");
        var tensorCount = reader.ReadUInt64();
        var metadataCount = reader.ReadUInt64();
        if (tensorCount > 1_000_000 || metadataCount > 1_000_000) throw new InvalidDataException("The GGUF header declares too many entries.");
        for (ulong i = 0; i < metadataCount; i++)
        {
            var key = ReadString(reader);
            Metadata[key] = ReadValue(reader, (GgufValueType)reader.ReadUInt32());
        }
        for (ulong i = 0; i < tensorCount; i++)
        {
            var info = new GgufTensorInfo { Name = ReadString(reader) };
            var rank = reader.ReadUInt32();
            if (rank > 4) throw new InvalidDataException("GGUF tensor rank exceeds 4.");
            info.Shape = new ulong[rank];
            for (var d = 0; d < rank; d++) info.Shape[d] = reader.ReadUInt64();
            info.Type = (GgmlTensorType)reader.ReadUInt32();
            info.Offset = reader.ReadUInt64();
            Tensors[info.Name] = info;
        }
        long alignment = Metadata.TryGetValue("general.alignment", out var a) ? Convert.ToInt64(a) : 32;
        long dataStart = (stream.Position + alignment - 1) / alignment * alignment;
        _dataEnd = dataStart + Tensors.Values.Select(t => (long)t.Offset + Bytes(t)).DefaultIfEmpty(0).Max();
        _length = stream.Length;
        FilePaths = [path];
    }

    public uint Version { get; }
    public Dictionary<string, object> Metadata { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, GgufTensorInfo> Tensors { get; } = new(StringComparer.Ordinal);
    public IReadOnlyList<string> FilePaths { get; }

    /// <summary>Throws when the file ends before the last tensor's data does.</summary>
    public void ThrowIfTruncated()
    {
        if (_length < _dataEnd) throw new InvalidDataException($"The GGUF file is truncated: {_length} of {_dataEnd} bytes.");
    }

    /// <summary>Elements per quantization block.</summary>
    public static int GetBlockSize(GgmlTensorType type) => type switch
    {
        GgmlTensorType.Q4_0 or GgmlTensorType.Q4_1 or GgmlTensorType.Q5_0 or GgmlTensorType.Q5_1 or GgmlTensorType.Q8_0 or GgmlTensorType.Q8_1 => 32,
        GgmlTensorType.Q2_K or GgmlTensorType.Q3_K or GgmlTensorType.Q4_K or GgmlTensorType.Q5_K or GgmlTensorType.Q6_K or GgmlTensorType.Q8_K => 256,
        _ => 1,
    };

    /// <summary>Bytes per quantization block (per element for plain types).</summary>
    public static int GetTypeSize(GgmlTensorType type) => type switch
    {
        GgmlTensorType.F32 or GgmlTensorType.I32 => 4,
        GgmlTensorType.F16 or GgmlTensorType.BF16 or GgmlTensorType.I16 => 2,
        GgmlTensorType.I8 => 1,
        GgmlTensorType.F64 or GgmlTensorType.I64 => 8,
        GgmlTensorType.Q4_0 => 18,
        GgmlTensorType.Q4_1 => 20,
        GgmlTensorType.Q5_0 => 22,
        GgmlTensorType.Q5_1 => 24,
        GgmlTensorType.Q8_0 => 34,
        GgmlTensorType.Q8_1 => 36,
        GgmlTensorType.Q2_K => 84,
        GgmlTensorType.Q3_K => 110,
        GgmlTensorType.Q4_K => 144,
        GgmlTensorType.Q5_K => 176,
        GgmlTensorType.Q6_K => 210,
        GgmlTensorType.Q8_K => 292,
        _ => throw new NotSupportedException($"GGML tensor type {type} has no known size."),
    };

    public void Dispose() { }

    private static long Bytes(GgufTensorInfo tensor)
    {
        long elements = 1;
        foreach (var d in tensor.Shape) elements = checked(elements * (long)d);
        return elements / GetBlockSize(tensor.Type) * GetTypeSize(tensor.Type);
    }

    private static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadUInt64();
        if (length > int.MaxValue) throw new InvalidDataException("A GGUF string is too long.");
        return Encoding.UTF8.GetString(reader.ReadBytes((int)length));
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
        _ => throw new NotSupportedException($"Unknown GGUF value type {type}."),
    };

    private static object ReadArray(BinaryReader reader)
    {
        var type = (GgufValueType)reader.ReadUInt32();
        var count = reader.ReadUInt64();
        if (count > 16_000_000) throw new InvalidDataException("A GGUF array is too long.");
        var values = new object[count];
        for (ulong i = 0; i < count; i++) values[i] = ReadValue(reader, type);
        return type switch
        {
            GgufValueType.String => values.Cast<string>().ToArray(),
            GgufValueType.Int32 => values.Cast<int>().ToArray(),
            GgufValueType.UInt32 => values.Cast<uint>().ToArray(),
            GgufValueType.Float32 => values.Cast<float>().ToArray(),
            GgufValueType.Bool => values.Cast<bool>().ToArray(),
            _ => values,
        };
    }
}
