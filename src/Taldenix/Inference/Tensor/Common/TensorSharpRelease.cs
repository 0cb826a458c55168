using System.Reflection;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Reads the exact TensorSharp release from the assembly's metadata.
/// </summary>
public static class TensorSharpRelease
{
	/// <summary>
	/// Read once at type initialization; missing metadata throws, which surfaces as a type
	/// initialization failure on first access.
	/// </summary>
	public static string Version { get; } = typeof(TensorSharpRelease).Assembly
		.GetCustomAttributes<AssemblyMetadataAttribute>()
		.FirstOrDefault(attribute => attribute.Key == "TensorSharpVersion")
		?.Value ??
		throw new InvalidOperationException(
			"The assembly carries no TensorSharpVersion metadata.");
}
