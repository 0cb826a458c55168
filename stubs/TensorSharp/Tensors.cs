// Stand-in for TensorSharp's tensor core (TensorSharp is outside code that no registry serves): a
// float tensor held in managed memory on a CPU allocator, element-wise fill and copy, and the
// safetensors/PyTorch weight files. A CUDA allocator cannot be created here (there is no device
// runtime), and the PyTorch checkpoint format, whose pickled index needs the real runtime, is
// refused on open.
using System.Text;
using System.Text.Json;

namespace TensorSharp
{
    public enum DType { Float32, Float16, Int32 }

    public enum BlasEnum { DotNet, Mkl }

    public interface IAllocator { }

    public sealed class Tensor : IDisposable
    {
        private readonly float[] _data;

        public Tensor(IAllocator allocator, DType type, params long[] sizes)
        {
            ArgumentNullException.ThrowIfNull(allocator);
            if (type != DType.Float32) throw new NotSupportedException($"This TensorSharp build holds only Float32 tensors, not {type}.");
            Allocator = allocator;
            Sizes = sizes;
            _data = new float[checked((int)sizes.Aggregate(1L, (a, b) => checked(a * b)))];
        }

        public IAllocator Allocator { get; }
        public long[] Sizes { get; }
        public Span<float> Span => _data;

        public void SetElementsAsFloat(float[] values)
        {
            if (values.Length != _data.Length) throw new ArgumentException("The values do not fill the tensor.", nameof(values));
            values.CopyTo(_data, 0);
        }

        public float[] GetElementsAsFloat(int count) => _data[..count];

        public void Dispose() { }
    }

    public static class Ops
    {
        public static void Fill(Tensor tensor, float value) => tensor.Span.Fill(value);
    }
}

namespace TensorSharp.Cpu
{
    public sealed class CpuAllocator(BlasEnum blas, string instructionSet) : IAllocator
    {
        public BlasEnum Blas { get; } = blas;
        public string InstructionSet { get; } = instructionSet;
    }
}

namespace TensorSharp.Cuda
{
    public sealed class CudaAllocator : IAllocator, IDisposable
    {
        public CudaAllocator(int device) =>
            throw new NotSupportedException($"This TensorSharp build has no CUDA runtime for device {device}.");

        public void Dispose() { }
    }

    public static class CudaQuantizedOps
    {
        public static void ClearDeviceCache(CudaAllocator allocator) { }
        public static void ReleaseQuantizedWeight(CudaAllocator allocator, nint host) { }
        public static bool TryAddmmQuantizedToFloat32(Tensor result, Tensor input, nint weight, nint hostWeight, int type,
            long inDim, long outDim, long bytes, int flags) => false;
    }
}

namespace TensorSharp.Runtime.CPU
{
    public static class CpuFeatures
    {
        public static bool HasAvx2 => System.Runtime.Intrinsics.X86.Avx2.IsSupported;
    }
}

namespace TensorSharp.Core
{
    public enum TorchStorageDtype { Float32, Float16, BFloat16, Int64, Int32, UInt8, Bool }
}

namespace TensorSharp.Runtime
{
    /// <summary>Named float tensors read from a weights file.</summary>
    public interface IFloatTensorStore : IDisposable
    {
        bool HasTensor(string name);
        long[] TensorShape(string name);
        float[] ReadFloat32(string name);
    }

    public enum SafetensorDtype { F64, F32, F16, BF16, I64, I32, I16, I8, U8, BOOL }

    public sealed class SafetensorTensorInfo
    {
        public string Name { get; init; } = "";
        public long[] Shape { get; init; } = [];
        public SafetensorDtype Dtype { get; init; }
        public long Begin { get; init; }
        public long End { get; init; }
    }

    public sealed record SafetensorHeaderEntry(string Dtype, long[] Shape, long Begin, long End);

    /// <summary>The JSON header of a safetensors file: an 8-byte little-endian length, then the JSON.</summary>
    public sealed class SafetensorsHeader
    {
        public Dictionary<string, SafetensorHeaderEntry> Tensors { get; } = new(StringComparer.Ordinal);
        public long DataStart { get; private init; }

        public static SafetensorsHeader Read(Stream stream, int maximumBytes)
        {
            Span<byte> length = stackalloc byte[8];
            stream.ReadExactly(length);
            var headerLength = BitConverter.ToInt64(length);
            if (headerLength <= 0 || headerLength > maximumBytes) throw new InvalidDataException("Not a safetensors file, or its header is too large.");
            var bytes = new byte[headerLength];
            stream.ReadExactly(bytes);
            var header = new SafetensorsHeader { DataStart = 8 + headerLength };
            using var document = JsonDocument.Parse(bytes);
            foreach (var entry in document.RootElement.EnumerateObject())
            {
                if (entry.Name == "__metadata__") continue;
                var offsets = entry.Value.GetProperty("data_offsets");
                header.Tensors[entry.Name] = new(entry.Value.GetProperty("dtype").GetString() ?? "",
                    entry.Value.GetProperty("shape").EnumerateArray().Select(d => d.GetInt64()).ToArray(), offsets[0].GetInt64(), offsets[1].GetInt64());
            }
            return header;
        }
    }

    public sealed class SafetensorsFile : IFloatTensorStore
    {
        private readonly FileStream _stream;
        private readonly long _dataStart;

        public SafetensorsFile(string path)
        {
            _stream = File.OpenRead(path);
            var header = SafetensorsHeader.Read(_stream, 100_000_000);
            _dataStart = header.DataStart;
            foreach (var (name, entry) in header.Tensors)
                Tensors[name] = new SafetensorTensorInfo { Name = name, Shape = entry.Shape, Dtype = Enum.Parse<SafetensorDtype>(entry.Dtype, ignoreCase: true), Begin = entry.Begin, End = entry.End };
        }

        public Dictionary<string, SafetensorTensorInfo> Tensors { get; } = new(StringComparer.Ordinal);

        public bool HasTensor(string name) => Tensors.ContainsKey(name);

        public long[] TensorShape(string name) => Tensors[name].Shape;

        public float[] ReadFloat32(string name)
        {
            var info = Tensors[name];
            if (info.Dtype != SafetensorDtype.F32) throw new NotSupportedException($"Tensor '{name}' is {info.Dtype}; this build reads F32 only.");
            var bytes = new byte[info.End - info.Begin];
            _stream.Position = _dataStart + info.Begin;
            _stream.ReadExactly(bytes);
            var values = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        public void Dispose() => _stream.Dispose();
    }
}
