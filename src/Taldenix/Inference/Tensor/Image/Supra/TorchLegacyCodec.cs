/*
 * Holds tensor metadata read from a legacy torch state dictionary: each tensor's storage key,
 * dtype, offset and shape. A record groups these tensors by name together with named integer
 * values.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using TensorSharp.Core;
using TensorSharp.Runtime.CPU;

namespace Taldenix.Inference.Tensor.Image.Supra;

internal sealed class TorchTensorInfo {
	public string Name { get; init; } = string.Empty;
	public string StorageKey { get; init; } = string.Empty;
	public TorchStorageDtype Dtype { get; init; }
	public long StorageOffset { get; init; }
	public long[] Shape { get; init; } = Array.Empty<long>();
	/// <summary>
	/// An empty shape yields 1 (a scalar), and any zero dimension yields 0. A product that
	/// overflows throws instead of wrapping.
	/// </summary>
	public long NumElements {
		get {
			long count = 1;
			foreach(var dimension in Shape) count = checked(count * dimension);
			return count;
		}
	}
}

internal sealed record TorchStateDictionaryMetadata(IReadOnlyDictionary<string, long> IntegerValues, IReadOnlyDictionary<string, TorchTensorInfo> Tensors);
