namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Describes a cached model artifact independently of its host-specific source and export URLs.
/// </summary>
/// <remarks>Initializes the serialized artifact descriptor.</remarks>
/// <param name="Role">The semantic role such as model-config, runtime-package, index, or weights.</param>
/// <param name="RelativePath">The repository-relative path of the artifact.</param>
/// <param name="Length">The exact independently verified byte length.</param>
/// <param name="Sha256">The lowercase hexadecimal SHA-256 digest for the artifact contents.</param>
internal sealed record PersistedArtifact(
    string Role,
    string RelativePath,
    long Length,
    string Sha256
);
