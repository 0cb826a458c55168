/*
 * Stores the files a session commits, keyed by reference. OpenWriteAsync creates a new file under
 * the attachments folder and returns a WriteHandle that owns its stream. CommitAsync on that
 * handle checks the length and calls Record, which publishes the file in the committed map and, if
 * asked, appends it to the selection. GetAsync, OpenReadAsync and ReadCommittedAsync see only what
 * Record published. Disposing an uncommitted handle deletes the file's folder instead.
 */
using System.Collections.Concurrent;
using Taldenix.Agent.Sdk;
using Taldenix.Inference.Common.Resources;

namespace Taldenix.Agent.Host.Core.Session;

/// <summary>A session's resource store: files committed through write handles, read back by reference.</summary>
/// <remarks>
/// A read returns what was committed for its reference; a write hands out a handle that teaches
/// the session nothing until it is committed, and may be disposed instead of committed, in
/// which case its file is deleted.
/// </remarks>
internal sealed class SessionResourceAccess : IInferenceResourceAccess
{
    /// <summary>
    /// Awaited once per OpenWriteAsync, so each write resolves the folder again at that time.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> attachmentsFolder;
    /// <summary>
    /// Guards committed, selected and revision together, so a selection snapshot always matches the
    /// commits counted by its revision.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Filled only by Record. Dictionary.Add throws on a reference that is already present.
    /// </summary>
    private readonly Dictionary<InferenceResourceReference, (InferenceResourceDescriptor Descriptor, string Path)> committed = new();
    /// <summary>
    /// Commit order is kept. The only way this list grows is a commit that asks to be selected.
    /// </summary>
    private readonly List<InferenceResourceReference> selected = [];
    /// <summary>
    /// Starts at 0 and rises by one per selecting commit. Commits that are not selected leave it
    /// unchanged.
    /// </summary>
    private long revision;

    public SessionResourceAccess(Guid projectId, Guid sessionId, Func<CancellationToken, Task<string>> attachmentsFolder)
    {
        this.attachmentsFolder = attachmentsFolder;
        WorkspaceId = projectId.ToString("D");
        SessionId = sessionId.ToString("D");
    }

    public string WorkspaceId { get; }

    public string SessionId { get; }

    public Task<InferenceResourceDescriptor?> GetAsync(InferenceResourceReference reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        lock (gate)
        {
            // Yields null for any reference not yet committed, including one whose write handle is
            // still open.
            return Task.FromResult(committed.TryGetValue(reference, out var entry) ? entry.Descriptor : null);
        }
    }

    public Task<IInferenceResourceReadHandle> OpenReadAsync(InferenceResourceReference reference, CancellationToken cancellationToken = default)
    {
        // Throws KeyNotFoundException for an uncommitted reference. The file is opened outside the
        // lock, and the returned handle owns the stream.
        var (descriptor, path) = Committed(reference);
        return Task.FromResult<IInferenceResourceReadHandle>(new ReadHandle(descriptor, File.OpenRead(path)));
    }

    public async Task<IInferenceResourceWriteHandle> OpenWriteAsync(InferenceResourceCreate resource, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resource);
        cancellationToken.ThrowIfCancellationRequested();

        // The one Guid serves both as the reference's id and as the key PathFor uses to place the
        // file.
        var id = Guid.NewGuid();
        var reference = new InferenceResourceReference(WorkspaceId, id.ToString("D"));
        var folder = await attachmentsFolder(cancellationToken).ConfigureAwait(false);
        // A null FileName is passed to PathFor as an empty string.
        var path = UserAttachmentSnapshots.PathFor(folder, id, resource.FileName ?? string.Empty);
        // Ensures the target folder exists. Without this, the FileStream below would fail on a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws if the path already exists. FileShare.None blocks other openers until
        // the handle disposes the stream.
        var content = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        return new WriteHandle(this, reference, resource, path, content);
    }

    public Task<InferenceResourceSelection> GetSelectionAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Copies the list, so later commits do not alter a selection already returned.
            return Task.FromResult(new InferenceResourceSelection(WorkspaceId, SessionId, revision, [.. selected]));
        }
    }

    public Task<InferenceResourceSelection> SelectAsync(IReadOnlyList<InferenceResourceReference> references, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("A session file is selected only when it is committed.");
    }

    public Task<InferenceResourceSelection> ReplaceSelectionAsync(IReadOnlyList<InferenceResourceReference> references, long expectedRevision, CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("A session file is selected only when it is committed.");
    }

    /// <summary>A committed file's bytes, for the transcript's attachment.</summary>
    internal async Task<SessionFile> ReadCommittedAsync(InferenceResourceReference reference, CancellationToken cancellationToken)
    {
        var (descriptor, path) = Committed(reference);
        var content = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // The whole file is loaded into memory.
        return new SessionFile(path, Path.GetFileName(path), descriptor.ContentType, content);
    }

    private (InferenceResourceDescriptor Descriptor, string Path) Committed(InferenceResourceReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        lock (gate)
        {
            return committed.TryGetValue(reference, out var entry)
                ? entry
                : throw new KeyNotFoundException("The reference names no committed session file.");
        }
    }

    /// <summary>
    /// Example: a first commit without selection returns a null selection and leaves revision at 0.
    /// A second commit with selection returns revision 1, listing only the second reference.
    /// </summary>
    private InferenceResourceCommitResult Record(InferenceResourceDescriptor descriptor, string path, bool select)
    {
        lock (gate)
        {
            committed.Add(descriptor.Reference, (descriptor, path));
            if (!select)
            {
                return new(descriptor, null);
            }

            selected.Add(descriptor.Reference);
            revision++;
            return new(descriptor, new(WorkspaceId, SessionId, revision, [.. selected]));
        }
    }

    private sealed class WriteHandle : IInferenceResourceWriteHandle
    {
        private readonly SessionResourceAccess owner;
        private readonly InferenceResourceCreate create;
        private readonly string path;
        private readonly FileStream content;
        /// <summary>
        /// Set before any work, so even a failed commit cannot be retried.
        /// </summary>
        private bool attempted;
        /// <summary>
        /// Set only after Record succeeds. Any earlier failure leaves it false, and DisposeAsync
        /// then deletes the file.
        /// </summary>
        private bool done;

        public WriteHandle(SessionResourceAccess owner, InferenceResourceReference reference, InferenceResourceCreate create, string path, FileStream content)
        {
            this.owner = owner;
            this.create = create;
            this.path = path;
            this.content = content;
            Reference = reference;
        }

        public InferenceResourceReference Reference { get; }

        public Stream Content => content;

        public async Task<InferenceResourceCommitResult> CommitAsync(long bytesWritten, InferenceResourceCommitOptions? options = null, CancellationToken cancellationToken = default)
        {
            if (attempted)
            {
                throw new InvalidOperationException("A session file is committed at most once.");
            }

            attempted = true;
            // The length is read after flushing, and the stream is closed before the check. A
            // mismatch such as 10 bytes claimed against 12 on disk throws with nothing recorded.
            await content.FlushAsync(cancellationToken).ConfigureAwait(false);
            var length = content.Length;
            await content.DisposeAsync().ConfigureAwait(false);
            if (length != bytesWritten)
            {
                throw new InvalidDataException("The session file's length does not match the bytes written.");
            }

            var descriptor = new InferenceResourceDescriptor(Reference, owner.SessionId, create.FileName, create.ContentType, length);
            // With no options, the file is committed but not selected.
            var result = owner.Record(descriptor, path, options?.SelectForSession ?? false);
            done = true;
            return result;
        }

        public async ValueTask DisposeAsync()
        {
            // Also runs after a successful commit, when the stream is already closed. Disposing a
            // FileStream a second time has no effect.
            await content.DisposeAsync().ConfigureAwait(false);
            if (!done)
            {
                // Dispose before Commit drops the write: the file is deleted, never announced
                // to the session.
                var folder = Path.GetDirectoryName(path);
                if (folder is not null && Directory.Exists(folder))
                {
                    // Removes the file's whole containing directory, with everything in it, not
                    // just the file.
                    Directory.Delete(folder, recursive: true);
                }
            }
        }
    }

    private sealed class ReadHandle : IInferenceResourceReadHandle
    {
        private readonly FileStream content;

        public ReadHandle(InferenceResourceDescriptor resource, FileStream content)
        {
            this.content = content;
            Resource = resource;
        }

        public InferenceResourceDescriptor Resource { get; }

        public Stream Content => content;

        /// <summary>
        /// Closes the file opened by OpenReadAsync.
        /// </summary>
        public ValueTask DisposeAsync() => content.DisposeAsync();
    }
}

/// <summary>One of the session's files: its transcript attachment.</summary>
internal sealed record SessionFile(string SnapshotPath, string FileName, string ContentType, ReadOnlyMemory<byte> Data);
