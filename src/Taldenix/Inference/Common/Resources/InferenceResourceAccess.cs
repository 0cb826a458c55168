namespace Taldenix.Inference.Common.Resources;

/// <summary>
/// Accesses private conversation resources through the session's existing authenticated channels.
/// Stream handles are the only bulk path; reference and selection operations never contain content.
/// </summary>
public interface IInferenceResourceAccess
{
    /// <summary>The authenticated workspace this access instance is bound to.</summary>
    string WorkspaceId { get; }

    /// <summary>The authenticated conversation session this access instance is bound to.</summary>
    string SessionId { get; }

    /// <summary>
    /// Returns metadata only and never content; read bytes through OpenReadAsync.
    /// </summary>
    Task<InferenceResourceDescriptor> GetAsync(
        InferenceResourceReference reference,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens one verified resource revision for sequential consumption. The consumer must either
    /// consume through EOF or dispose before requesting another read over the shared authenticated connection.
    /// </summary>
    Task<IInferenceResourceReadHandle> OpenReadAsync(
        InferenceResourceReference reference,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates an unavailable or same-session staged output. The consumer must either commit through
    /// EOF or dispose before requesting another write/selection operation over the shared connection.
    /// </summary>
    Task<IInferenceResourceWriteHandle> OpenWriteAsync(
        InferenceResourceCreate resource,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The selection revision comes back with it, so ReplaceSelectionAsync can be passed it as
    /// expectedRevision.
    /// </summary>
    Task<InferenceResourceSelection> GetSelectionAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds to the selection without a revision check, unlike ReplaceSelectionAsync.
    /// </summary>
    Task<InferenceResourceSelection> SelectAsync(
        IReadOnlyList<InferenceResourceReference> references,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// expectedRevision gives optimistic concurrency: the replacement applies only when the stored
    /// selection still has that revision.
    /// </summary>
    Task<InferenceResourceSelection> ReplaceSelectionAsync(
        IReadOnlyList<InferenceResourceReference> references,
        long expectedRevision,
        CancellationToken cancellationToken = default);
}

/// <summary>A read handle whose lifetime defines completion of the shared authenticated operation.</summary>
public interface IInferenceResourceReadHandle : IAsyncDisposable
{
    /// <summary>
    /// Describes the exact revision being read, fixed when the handle opened.
    /// </summary>
    InferenceResourceDescriptor Resource { get; }

    /// <summary>Stateful non-seekable resource content. Do not use after disposal.</summary>
    Stream Content { get; }
}

/// <summary>A write handle whose content becomes reachable only after commit and a successful final prompt.</summary>
public interface IInferenceResourceWriteHandle : IAsyncDisposable
{
    /// <summary>Immutable reference to the pending revision created by this handle.</summary>
    InferenceResourceReference Reference { get; }

    /// <summary>Stateful write-only content; do not use after commit or disposal.</summary>
    Stream Content { get; }

    /// <summary>
    /// Finalizes exactly <paramref name="bytesWritten"/> and publishes this revision only. Selection is a separate tool action.
    /// Committed content remains temporary and is not model-visible until the originating final assistant message commits.
    /// </summary>
    Task<InferenceResourceCommitResult> CommitAsync(
        long bytesWritten,
        InferenceResourceCommitOptions? options = null,
        CancellationToken cancellationToken = default);
}
