/*
 * Describes the exact native runtime a binary expects. A plan holds a build identity, a target RID
 * and a list of candidates. Each candidate holds its identity, its backend and the files it needs,
 * and each file is a path, a size and a SHA-256 hash. The constructors check their input through
 * the static validation helpers and rebuild nested values, so a plan made through them holds
 * re-checked copies of its candidates and files. Bad input throws ArgumentException or one of its
 * subtypes when the object is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>Exact relative path, byte size, and raw-content hash of an immutable native file.</summary>
public sealed record TensorRuntimeNativeFile(
    string RelativePath,
    long Size,
    string Sha256)
{
    /// <summary>
    /// Each property initializer passes its positional parameter through a validator, so the
    /// primary constructor throws on bad input. A with expression or an init assignment sets the
    /// property without running these checks.
    /// </summary>
    [JsonRequired]
    public string RelativePath { get; init; } = TensorRuntimeValidation.RelativePath(RelativePath);
    [JsonRequired]
    public long Size { get; init; } = TensorRuntimeValidation.Size(Size);
    [JsonRequired]
    public string Sha256 { get; init; } = TensorRuntimeValidation.Hash(Sha256);
}

/// <summary>
/// One exact, loadable native implementation candidate with its complete file closure.
/// The closure intentionally lists nonloadable resources.
/// </summary>
#pragma warning disable CS8618
public sealed class TensorRuntimeCandidate
{
    /// <summary>
    /// Builds a candidate whose identity, file list and preload list are fresh copies, so later
    /// changes to the caller's lists do not reach it.
    /// </summary>
    public TensorRuntimeCandidate(
        TensorNativeCandidate identity,
        TensorBackendKind backend,
        IReadOnlyList<TensorRuntimeNativeFile> files,
        IReadOnlyList<string> preload)
    {
        ArgumentNullException.ThrowIfNull(identity);
        TensorRuntimeValidation.Backend(backend);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.AbsoluteBridgePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.Variant);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.TargetRid);
        var build = TensorRuntimeValidation.Build(identity.Build);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(preload);
        if (files.Count == 0) throw new ArgumentException("A native candidate requires its complete file closure.", nameof(files));

        // Paths are compared ordinally, so 'lib/A.so' and 'lib/a.so' count as different files and
        // are both accepted.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        var copiedFiles = new TensorRuntimeNativeFile[files.Count];
        for (var index = 0; index < files.Count; index++)
        {
            var sourceFile = files[index] ?? throw new ArgumentException("A native file list cannot contain null entries.", nameof(files));
            // Rebuilding each record runs the path, size and hash validators again, so a file made
            // by a with expression cannot bring an unchecked value into the candidate.
            copiedFiles[index] = new TensorRuntimeNativeFile(sourceFile.RelativePath, sourceFile.Size, sourceFile.Sha256);
            if (!paths.Add(sourceFile.RelativePath))
                throw new ArgumentException("A native file list cannot contain duplicate paths.", nameof(files));
        }

        // Only the file name of the bridge path is compared. With bridge '/opt/x/libbridge.so', a
        // preload of 'libbridge.so' is rejected, but 'sub/libbridge.so' passes if it is listed.
        var entry = Path.GetFileName(identity.AbsoluteBridgePath);
        if (preload.Any(path => path is null || !paths.Contains(path) || path == entry))
            throw new ArgumentException("Every preload path must be a listed file other than the entry library.", nameof(preload));

        // Identity is rebuilt with the build returned by the validator, not the caller's instance.
        Identity = new TensorNativeCandidate(identity.Id, identity.AbsoluteBridgePath, identity.Variant, build, identity.TargetRid);
        Backend = backend;
        Files = Array.AsReadOnly(copiedFiles);
        Preload = Array.AsReadOnly([.. preload]);
    }

    /// <summary>Resolved native identity; exact baked product, platform variant, build, and RID.</summary>
    [JsonInclude, JsonRequired]
    public TensorNativeCandidate Identity { get; internal init; }
#pragma warning restore CS8618

    /// <summary>The concrete GGML or MLX runtime this exact native set implements.</summary>
    [JsonInclude, JsonRequired]
    public TensorBackendKind Backend { get; internal init; }

    /// <summary>Complete relative file closure, including nonloadable resources.</summary>
    [JsonInclude, JsonRequired]
    public IReadOnlyList<TensorRuntimeNativeFile> Files { get; internal init; }

    /// <summary>Dependencies loaded in order before the entry library.</summary>
    [JsonInclude, JsonRequired]
    public IReadOnlyList<string> Preload { get; internal init; }
}

/// <summary>
/// The exact native build, runtime identifier, and candidate set expected for this binary.
/// </summary>
#pragma warning disable CS8618
public sealed class TensorRuntimePlan
{
    public TensorRuntimePlan(
        TensorSharpBuildIdentity build,
        string targetRid,
        IReadOnlyList<TensorRuntimeCandidate>? candidates = null)
    {
        Build = TensorRuntimeValidation.Build(build);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetRid);
        TargetRid = targetRid;
        // With a null list the constructor returns here, so Candidates is never assigned and keeps
        // its default.
        if (candidates is null) return;

        var identities = new HashSet<string>(StringComparer.Ordinal);
        var copiedCandidates = new TensorRuntimeCandidate[candidates.Count];
        for (var index = 0; index < candidates.Count; index++)
        {
            var sourceCandidate = candidates[index] ?? throw new ArgumentException("A candidate list cannot contain null entries.", nameof(candidates));
            // The RID check is ordinal and case-sensitive, so a candidate for 'Linux-x64' does not
            // match a plan for 'linux-x64'. The build check uses the identity type's inequality
            // operator against the normalized Build.
            if (sourceCandidate.Identity.Build != Build || sourceCandidate.Identity.TargetRid != targetRid)
                throw new ArgumentException("Every candidate must match the plan's exact build and RID.", nameof(candidates));
            // Ids are compared ordinally, and a second candidate with the same Id fails even when
            // its backend or files differ.
            if (!identities.Add(sourceCandidate.Identity.Id))
                throw new ArgumentException("A runtime plan cannot contain duplicate candidate identities.", nameof(candidates));

            copiedCandidates[index] = new TensorRuntimeCandidate(
                sourceCandidate.Identity, sourceCandidate.Backend, sourceCandidate.Files, sourceCandidate.Preload);
        }

        Candidates = Array.AsReadOnly(copiedCandidates);
    }

    /// <summary>Exact frozen native package version expected for this binary.</summary>
    [JsonInclude, JsonRequired]
    public TensorSharpBuildIdentity Build { get; internal init; }

    /// <summary>Runtime Identifier used for candidate identity.</summary>
    [JsonInclude, JsonRequired]
    public string TargetRid { get; internal init; }
#pragma warning restore CS8618

    /// <summary>Complete exact native candidate identities. Empty authors an explicit direct-native-disabled Plan.</summary>
    public IReadOnlyList<TensorRuntimeCandidate> Candidates { get; }
}

internal static class TensorRuntimeValidation
{
    internal static TensorSharpBuildIdentity Build(TensorSharpBuildIdentity build)
    {
        ArgumentNullException.ThrowIfNull(build);
        ArgumentException.ThrowIfNullOrWhiteSpace(build.Version);
        return new TensorSharpBuildIdentity(build.Version);
    }

    internal static TensorBackendKind Backend(TensorBackendKind backend)
    {
        // The range test depends on the declaration order of the enum members. Any value
        // numerically between GgmlCpu and GgmlCuda passes, as does Mlx, and every other value
        // throws.
        if (backend is not ((>= TensorBackendKind.GgmlCpu and <= TensorBackendKind.GgmlCuda)
            or TensorBackendKind.Mlx))
        {
            // This is a request-authoring failure: the caller selected an invalid runtime value.
            throw new ArgumentOutOfRangeException(nameof(backend), "A runtime candidate requires a concrete GGML or MLX backend.");
        }

        return backend;
    }

    internal static string RelativePath(string path)
    {
        TensorModelDefinitionValidator.ValidateRelativePath(path);
        // After the shared relative-path check, the path is also rejected for control characters,
        // for any of the listed characters, or for a segment ending in a dot or a space. For
        // example, 'lib/core.' and 'lib/core /a.so' both throw, while 'lib/core.so' passes.
        if (path.Any(char.IsControl) || path.IndexOfAny([':', '<', '>', '"', '|', '?', '*']) >= 0 ||
            path.Split('/').Any(static segment => segment.EndsWith('.') || segment.EndsWith(' ')))
        {
            throw new ArgumentException("A native file requires a portable relative path.", nameof(path));
        }

        return path;
    }

    internal static long Size(long size)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        return size;
    }

    internal static string Hash(string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        // Requires exactly 64 lowercase hex digits, so an uppercase digest or one with a '0x'
        // prefix throws even if it stands for the same hash.
        if (sha256.Length != 64 ||
            sha256.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new ArgumentException("A native file requires an exact lowercase SHA-256 hash.", nameof(sha256));

        return sha256;
    }

    internal static string Text(string value, string name)
    {
        // The name is passed through so the exception reports the caller's property name rather
        // than 'value'.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        return value;
    }

    /// <summary>
    /// Null means no candidate id and is returned as is, while any non-null value must contain
    /// non-whitespace text.
    /// </summary>
    internal static string? CandidateId(string? value)
        => value is null ? null : Text(value, "CandidateId");
}
