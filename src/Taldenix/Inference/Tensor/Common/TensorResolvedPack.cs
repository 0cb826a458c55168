/*
 * Turns a resolved model candidate and its artifacts into a pack definition whose version embeds a
 * content hash. Artifacts are first put in a canonical order and casing, so that the same inputs
 * always give the same identity. That identity is a SHA-256 of a JSON fingerprint, and it is
 * combined with the revision to form the key. If a built-in definition describes the same
 * artifacts, the built-in one is returned in its place. Artifact builds a single artifact
 * definition from a source artifact whose length and hash are known.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Creates an exact definition for one manifest-bound immutable revision.</summary>
public static class TensorResolvedPack
{
    public static TensorModelPackDefinition Create(
        TensorModelCandidate candidate,
        TensorCapability capability,
        string architecture,
        IReadOnlySet<TensorBackendKind> backends,
        IReadOnlyList<TensorModelArtifactDefinition> artifacts,
        TensorModelPackDefinition? builtIn = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Throws if there are no artifacts, if the candidate has no license, or if any artifact
        // lacks a provenance license, because the combined License below needs every artifact's
        // license.
        if (artifacts.Count == 0 || string.IsNullOrWhiteSpace(candidate.License)
            || artifacts.Any(artifact => string.IsNullOrWhiteSpace(artifact.Provenance?.License)))
            throw new ArgumentException("A resolved pack requires complete artifact and license provenance.");
        // Sorting by role and by source URI, and lowercasing the hash, keep the definition and
        // fingerprint independent of input order and hash casing.
        artifacts = artifacts.OrderBy(artifact => artifact.Role, StringComparer.Ordinal)
            .Select(artifact => artifact with
            {
                Sha256 = artifact.Sha256.ToLowerInvariant(),
                Sources = artifact.Sources.OrderBy(uri => uri.AbsoluteUri, StringComparer.Ordinal).ToArray()
            }).ToArray();
        // The identity is the lowercase hex SHA-256 of the fingerprint, serialized through the
        // source-generated JSON context. Any change to a role, path, length, hash, provenance,
        // source URI or backend gives a different identity.
        var identity = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new TensorManifestFingerprint(
            candidate.SourceId, candidate.Selection.Repository, candidate.Selection.Variant, architecture, capability,
            backends.Order().ToArray(),
            artifacts.OrderBy(artifact => artifact.Role, StringComparer.Ordinal).Select(artifact => new TensorFingerprintArtifact(
                artifact.Role, artifact.RelativePath, artifact.Length, artifact.Sha256.ToLowerInvariant(), artifact.Provenance,
                artifact.Sources.Select(uri => uri.AbsoluteUri).Order(StringComparer.Ordinal).ToArray())).ToArray()),
            TensorJsonContext.Default.TensorManifestFingerprint)));
        var definition = new TensorModelPackDefinition
        {
            Key = new TensorModelKey($"{candidate.Selection.Repository ?? "imported"}/{candidate.Selection.Variant}",
                (candidate.Selection.Revision is { Length: > 0 } revision ? revision + ":" : string.Empty) + identity),
            Capability = capability,
            RuntimeArchitecture = architecture,
            License = string.Join(" AND ", artifacts.Select(artifact => artifact.Provenance.License!)
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
            ProjectUri = candidate.Artifacts.Count == 0 || candidate.Artifacts[0].Provenance.Origin.IsFile
                ? null : candidate.Artifacts[0].Provenance.Origin,
            SupportedBackends = backends,
            Artifacts = artifacts
        };
        // Validation runs on the new definition even when a built-in definition is returned below.
        TensorModelDefinitionValidator.Validate(definition);
        // Every built-in artifact must match an artifact here on role, path, length and
        // provenance. License and hash are compared ignoring case. Counts must also be equal, so
        // no extra artifacts are allowed.
        if (builtIn is not null && builtIn.Capability == capability && builtIn.RuntimeArchitecture == architecture
            && builtIn.SupportedBackends.SetEquals(backends) && builtIn.Artifacts.Count == artifacts.Count
            && builtIn.Artifacts.All(expected => artifacts.Any(actual => actual.Role == expected.Role && actual.RelativePath == expected.RelativePath
                && actual.Length == expected.Length && expected.Provenance is not null && actual.Provenance is not null
                && expected.Provenance.Origin == actual.Provenance.Origin && expected.Provenance.Repository == actual.Provenance.Repository
                && expected.Provenance.Revision == actual.Provenance.Revision && expected.Provenance.Path == actual.Provenance.Path
                && string.Equals(expected.Provenance.License, actual.Provenance.License, StringComparison.OrdinalIgnoreCase)
                && string.Equals(actual.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))))
            return new TensorModelCatalog([builtIn]).GetRequired(builtIn.Key);
        var catalog = new TensorModelCatalog([definition]);
        return catalog.GetRequired(definition.Key);
    }

    /// <summary>
    /// Throws ArgumentException if the source's length or SHA-256 is unknown. Sources holds the
    /// download URI, or is empty when there is none.
    /// </summary>
    public static TensorModelArtifactDefinition Artifact(TensorSourceArtifact source, string role, string relativePath) =>
        new()
        {
            Role = role,
            RelativePath = relativePath,
            Length = source.Length ?? throw new ArgumentException("Artifact length is unknown."),
            Sha256 = source.Sha256 ?? throw new ArgumentException("Artifact integrity is unknown."),
            Sources = source.DownloadUri is { } downloadUri ? [downloadUri] : [],
            Provenance = source.Provenance
        };
}
