/*
 * Declares the records and enums that describe a model pack: where it comes from, which backends
 * to try and in what order, its readiness status with observed files, and the share policy and
 * materialization metadata that go to JSON. The External factory is the one place here that builds
 * a definition, and it does so for an operator-supplied model path. The share and materialization
 * records put JsonPropertyOrder on each property, so they serialize their properties in the stated
 * order.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

public enum TensorModelSourceKind
{
    PreparedPack,
    HuggingFaceSnapshot,
    GgufBootstrap,
    External
}

public enum TensorBackendKind
{
    Native,
    DotNet,
    Reference,
    External
}

public enum TensorArtifactKind
{
    NativeLibrary,
    BackendPackage,
    ModelBundle,
    ModelFile,
    Manifest,
    Document,
    Configuration,
    CatalogProposal,
    Diagnostic
}

public enum TensorArtifactPurpose
{
    InternalRuntime,
    InferenceModel,
    Documentation,
    ExternalInterchange,
    Diagnostic
}

public enum TensorArtifactTrust
{
    ApplicationOwned,
    OperatorSupplied,
    Source,
    External
}

public enum TensorArtifactActivation
{
    Native,
    Managed,
    Runtime,
    Source,
    External
}

/// <summary>
/// AttemptOrder is an ordered list of backend kinds. The two explicit selection strings are
/// optional and default to null when a caller leaves them out.
/// </summary>
public sealed record TensorModelPackDefinition(
    string ModelId,
    TensorModelSourceKind SourceKind,
    string SourceId,
    string? SourceLocation,
    string? SourceRevision,
    string ManifestPackage,
    IReadOnlyList<TensorBackendKind> AttemptOrder,
    string? ExplicitSelection = null,
    string? ExplicitBackendImplementation = null)
{
    /// <summary>
    /// ThrowIfNullOrWhiteSpace rejects the path before anything is built: a null path raises
    /// ArgumentNullException, and an empty or blank one raises ArgumentException. The result has a
    /// single-entry attempt order of External and a null revision. Its explicit selection is
    /// TensorBackendKind.External.ToString(), which is "External", so that string always matches
    /// the enum member name.
    /// </summary>
    public static TensorModelPackDefinition External(string modelPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);

        return new(
            "external-gguf",
            TensorModelSourceKind.External,
            "operator-supplied",
            modelPath,
            null,
            "tensor-model-manifest.json",
            [TensorBackendKind.External],
            TensorBackendKind.External.ToString(),
            "external-gguf-runtime");
    }
}

/// <summary>
/// Observations defaults to null, not to an empty list, so readers of a status must handle null.
/// ModelConfigPackage defaults to a fixed file name unless a caller passes another value.
/// </summary>
public sealed record TensorModelPackStatus(
    TensorModelPackDefinition Pack,
    bool Ready,
    string Action,
    string Reason,
    string? ManifestDigest,
    string? ModelDirectory,
    string? AcceleratorProfile,
    string? AcceleratorGroup,
    IReadOnlyList<TensorModelObservation>? Observations = null,
    string? ModelConfigPackage = "tensor-architecture-configuration.json");

/// <summary>
/// Every field except Path is nullable, so an observation can record a path without a hash, size,
/// timestamp or source details.
/// </summary>
public sealed record TensorModelObservation(
    string Path,
    string? Sha256,
    long? SizeBytes,
    string? Modified,
    TensorModelSourceKind? SourceKind,
    string? SourceId,
    string? SourceLocation,
    string? SourceRevision);

/// <summary>
/// Version defaults to 1. Rules is marked JsonRequired, so deserializing JSON that lacks a Rules
/// property throws JsonException even though the initializer supplies an empty list.
/// </summary>
public sealed record TensorModelSharePolicy
{
    [JsonPropertyOrder(0)]
    public int Version { get; init; } = 1;

    [JsonPropertyOrder(1)]
    [JsonRequired]
    public IReadOnlyList<TensorModelShareRule> Rules { get; init; } = [];
}

public enum TensorModelShareSelection
{
    RelativePath,

    WellKnown
}

/// <summary>
/// When JSON omits a field, the initializer default applies: Required true, Recursion None,
/// RegularFiles Include, and an empty extension list.
/// </summary>
public sealed record TensorModelShareRule
{
    [JsonPropertyOrder(0)]
    public Guid Id { get; init; }

    [JsonPropertyOrder(1)]
    public TensorModelShareSelection Selection { get; init; }

    [JsonPropertyOrder(2)]
    public string? RelativePath { get; init; }

    [JsonPropertyOrder(3)]
    public string? WellKnownComponent { get; init; }

    [JsonPropertyOrder(4)]
    public bool Required { get; init; } = true;

    [JsonPropertyOrder(5)]
    public TensorModelShareRecursion Recursion { get; init; } = TensorModelShareRecursion.None;

    /// <summary>
    /// MaximumDepth and both byte limits are nullable, so a rule can leave any of them unset.
    /// </summary>
    [JsonPropertyOrder(6)]
    public int? MaximumDepth { get; init; }

    [JsonPropertyOrder(7)]
    public TensorModelShareRegularFiles RegularFiles { get; init; } = TensorModelShareRegularFiles.Include;

    [JsonPropertyOrder(8)]
    public IReadOnlyList<string> IncludedExtensions { get; init; } = [];

    [JsonPropertyOrder(9)]
    public long? MaximumDirectoryBytes { get; init; }

    [JsonPropertyOrder(10)]
    public long? MaximumFileBytes { get; init; }
}

public enum TensorModelShareRecursion
{
    None,
    Subdirectories,
    Internal
}

public enum TensorModelShareRegularFiles
{
    Include,
    Exclude
}

/// <summary>
/// Version has no initializer, so it defaults to 0 here, unlike the policy's Version, which
/// defaults to 1. Both child lists default to empty.
/// </summary>
public sealed record TensorModelMaterializationMetadata
{
    [JsonPropertyOrder(0)]
    public Guid TransferGroupId { get; init; }

    [JsonPropertyOrder(1)]
    public int Version { get; init; }

    [JsonPropertyOrder(2)]
    public TensorModelShareSelection Selection { get; init; }

    [JsonPropertyOrder(3)]
    public string? RelativePath { get; init; }

    [JsonPropertyOrder(4)]
    public string? WellKnownComponent { get; init; }

    [JsonPropertyOrder(5)]
    public IReadOnlyList<TensorModelRequiredChild> RequiredChildren { get; init; } = [];

    [JsonPropertyOrder(6)]
    public IReadOnlyList<TensorModelOptionalChild> OptionalChildren { get; init; } = [];
}

/// <summary>
/// The required and optional child records have the same shape but are separate types, so one list
/// cannot hold both kinds.
/// </summary>
public sealed record TensorModelRequiredChild
{
    [JsonPropertyOrder(0)]
    public int Ordinal { get; init; }

    [JsonPropertyOrder(1)]
    public string RelativePath { get; init; } = string.Empty;
}

public sealed record TensorModelOptionalChild
{
    [JsonPropertyOrder(0)]
    public int Ordinal { get; init; }

    [JsonPropertyOrder(1)]
    public string RelativePath { get; init; } = string.Empty;
}
