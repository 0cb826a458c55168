namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Chooses between a byte range and a whole metadata file.
/// </summary>
public enum TensorMetadataReadKind
{
    /// <summary>Bounded inclusive byte range; GGUF reads the header embedded in the first artifact.</summary>
    HeaderRange,
    /// <summary>A complete selected metadata/configuration file.</summary>
    CompleteMetadataFile,
}
