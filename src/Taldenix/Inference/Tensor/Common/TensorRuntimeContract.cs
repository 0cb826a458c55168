/*
 * Declares the privacy and routing enums, which serialize as their member names through
 * JsonStringEnumConverter, along with the settings record for a classification backend and a
 * record for a fingerprinted artifact.
 */
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

[JsonConverter(typeof(JsonStringEnumConverter<TensorClassificationPrivacy>))]
public enum TensorClassificationPrivacy
{
    Unknown,
    Internal,
    Confidential
}

[JsonConverter(typeof(JsonStringEnumConverter<TensorClassificationRouting>))]
public enum TensorClassificationRouting
{
    Prevent,
    Plan,
    VerifiedHardware
}

public sealed record TensorClassificationBackend(
    Guid Id,
    TensorClassificationPrivacy Privacy,
    TensorClassificationRouting Routing,
    string ExecutableRelativePath,
    long BootstrapByteLimit,
    TimeSpan Timeout,
    int StandardOutputByteLimit,
    int StandardErrorByteLimit)
{
    /// <summary>
    /// The parameterless constructor gives a usable default: Unknown privacy, Prevent routing, an
    /// empty executable path, zero for every byte limit, and a 30-minute timeout.
    /// </summary>
    public TensorClassificationBackend()
        : this(
            Guid.Empty,
            TensorClassificationPrivacy.Unknown,
            TensorClassificationRouting.Prevent,
            string.Empty,
            0,
            TimeSpan.FromMinutes(30),
            0,
            0)
    {
    }
}

/// <summary>
/// Records an artifact's engine version, SHA-256 fingerprint, size, relative path and provenance,
/// together with the backend names it lists.
/// </summary>
public sealed record TensorFingerprintArtifact(
    string EngineVersion,
    string FingerprintSha256,
    long SizeBytes,
    string RelativePath,
    TensorArtifactProvenance Provenance,
    string[] Backends);

