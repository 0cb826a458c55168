// Stand-in for the TensorSharp runtime's GGUF types (TensorSharp is outside code that no registry
// serves): the value and tensor type codes of the GGUF file format and one tensor directory entry.
namespace TensorSharp.Runtime;

/// <summary>GGUF metadata value type codes, as the file format numbers them.</summary>
public enum GgufValueType : uint
{
    UInt8 = 0,
    Int8 = 1,
    UInt16 = 2,
    Int16 = 3,
    UInt32 = 4,
    Int32 = 5,
    Float32 = 6,
    Bool = 7,
    String = 8,
    Array = 9,
    UInt64 = 10,
    Int64 = 11,
    Float64 = 12,
}

/// <summary>GGML tensor element type codes, as the file format numbers them.</summary>
public enum GgmlTensorType : uint
{
    F32 = 0,
    F16 = 1,
    Q4_0 = 2,
    Q4_1 = 3,
    Q5_0 = 6,
    Q5_1 = 7,
    Q8_0 = 8,
    Q8_1 = 9,
    Q2_K = 10,
    Q3_K = 11,
    Q4_K = 12,
    Q5_K = 13,
    Q6_K = 14,
    Q8_K = 15,
    I8 = 24,
    I16 = 25,
    I32 = 26,
    I64 = 27,
    F64 = 28,
    BF16 = 30,
}

/// <summary>One entry of a GGUF tensor directory.</summary>
public sealed class GgufTensorInfo
{
    public string Name { get; set; } = "";
    public ulong[] Shape { get; set; } = [];
    public GgmlTensorType Type { get; set; }
    /// <summary>Offset of the tensor's data from the start of the data section.</summary>
    public ulong Offset { get; set; }
}
