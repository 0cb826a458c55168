using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Taldenix.Inference.Tensor.Common;

/// <summary>
/// Describes an immutable inventory of models in a store, together with the
/// currently saved selection.
/// </summary>
/// <param name="Store">Opaque storage label.</param>
/// <param name="Models">Ordered catalogue rows.</param>
/// <param name="Saved">The saved selection, or null when there is none.</param>
public sealed record TensorModelListing(
    string Store,
    IReadOnlyList<TensorListedModel> Models,
    TensorListedModel? Saved);

/// <summary>
/// Exposes a dependency-free evaluation inventory.
/// </summary>
public static class TensorModelList
{
    /// <summary>
    /// Returns a list that produces <paramref name="listing"/> and never raises
    /// <see cref="ITensorModelList.Changed"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="listing"/> is null.</exception>
    /// <example>
    /// <code>
    /// ITensorModelList list = TensorModelList.Fixed(new TensorModelListing(
    ///     Store: "store", Models: Array.Empty&lt;TensorListedModel&gt;(), Saved: null));
    /// TensorModelListing current = await list.ReadAsync();
    /// </code>
    /// </example>
    public static ITensorModelList Fixed(TensorModelListing listing)
    {
        // Rejecting null here, rather than on the first read, keeps ReadAsync from ever completing
        // with a null listing.
        ArgumentNullException.ThrowIfNull(listing);
        // Each call creates a separate instance, so two fixed lists built from one listing are not
        // the same object even though they return equal data.
        return new FixedList(listing);
    }

    /// <summary>
    /// The primary-constructor parameter is captured for the lifetime of the instance; the list
    /// exposes no way to replace it.
    /// </summary>
    private sealed class FixedList(TensorModelListing listing) : ITensorModelList
    {
        /// <summary>
        /// Completes synchronously with the same listing instance on every call, so callers observe
        /// identical Models and Saved values each time; the cancellation token is ignored because
        /// no work remains to cancel.
        /// </summary>
        public Task<TensorModelListing> ReadAsync(
            CancellationToken cancellationToken = default)
            => Task.FromResult(listing);

        /// <summary>
        /// The accessors discard every handler, so subscribing or unsubscribing never fails and
        /// nothing is ever called; the listing cannot change, so there is nothing to report.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
    }
}

/// <summary>
/// Identifies where a model's bytes come from.
/// </summary>
public abstract record TensorModelLocation
{
    /// <summary>A local regular file.</summary>
    public sealed record LocalFile(string Path) : TensorModelLocation;

    /// <summary>
    /// A local directory, optionally naming its primary artifact in
    /// <paramref name="PrimaryArtifact"/>.
    /// </summary>
    public sealed record LocalFolder(
        string Path,
        string PrimaryArtifact = "") : TensorModelLocation;

    /// <summary>A direct remote file.</summary>
    public sealed record RemoteFile(Uri Url) : TensorModelLocation;

    /// <summary>
    /// An artifact in a repository/catalogue source, chosen with
    /// <paramref name="Selection"/>.
    /// </summary>
    public sealed record RepositoryArtifact(
        string SourceId,
        TensorCandidateSelection Selection) : TensorModelLocation;
}

/// <summary>
/// Chooses where a logical artifact's bytes come from and, optionally, which
/// license covers them and what size and digest they are expected to have.
/// </summary>
/// <param name="Role">Logical artifact identifier. Do not use a source file name.</param>
/// <param name="Location">Selected source location.</param>
/// <param name="License">Optional license expression.</param>
/// <param name="ExpectedLength">Optional expected total byte length.</param>
/// <param name="ExpectedSha256">Optional expected SHA-256 digest.</param>
public sealed record TensorArtifactLocation(
    string Role,
    TensorModelLocation Location,
    string? License = null,
    long? ExpectedLength = null,
    string? ExpectedSha256 = null);

/// <summary>
/// Describes one default/override artifact for a bundle pipeline.
/// </summary>
/// <param name="Role">Logical artifact identifier.</param>
/// <param name="FileName">File name within the pipeline staging directory.</param>
/// <param name="Default">Default source, if any.</param>
/// <param name="IsOptional">True when <paramref name="Default"/> may be absent.</param>
/// <example>
/// <code>
/// TensorArtifactRequirement vae = new(
///     "vae", "vae.safetensors",
///     Default: new TensorArtifactLocation(
///         "vae", new TensorModelLocation.LocalFile("vae.safetensors"),
///         License: "Apache-2.0"),
///     IsOptional: false);
/// </code>
/// </example>
public sealed record TensorArtifactRequirement(
    string Role,
    string FileName,
    TensorArtifactLocation? Default = null,
    bool IsOptional = false);

/// <summary>
/// Parameter object for source-aware bundle construction.
/// </summary>
/// <param name="Selection">Opaque model selection.</param>
/// <param name="Resolver">Source/license resolver.</param>
public sealed record TensorModelImportRequest(
    TensorModelSelection Selection,
    ITensorModelResolver Resolver);
