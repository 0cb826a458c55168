namespace Taldenix.Inference.Tensor.Common;

/// <summary>Reads bounded artifact metadata through a source-specific byte-range path.</summary>
public interface ITensorArtifactReader
{
    /// <summary>
    /// A read returns only the requested metadata bytes and never fetches the whole artifact.
    /// </summary>
    Task<TensorSourceResult<TensorMetadataContent>> ReadMetadataAsync(
        TensorSourceArtifact artifact, TensorMetadataRead read, CancellationToken cancellationToken = default);
}
