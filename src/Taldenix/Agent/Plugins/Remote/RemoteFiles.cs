namespace Taldenix.Agent.Plugins.Remote;

using System.Globalization;
using System.Security.Cryptography;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Remote;
using Taldenix.Agent.Sdk;
using Taldenix.Persist;
using Microsoft.Extensions.Logging;

/// <summary>
/// Moves files between the Remote transport and the host. Uploads arrive in chunks that spool into
/// persistence and are checked against their length and SHA-256 digest. On a send they are placed into
/// the session's workspace, or handed over as content. Files that a session's messages link are served
/// back chunk by chunk.
/// </summary>
internal sealed class RemoteFiles : IRemoteLinkedFiles, IAsyncDisposable
{
    /// <summary>The owner compartment under which in-flight uploads are kept until a send.</summary>
    internal const string StoreName = "uploads";

    /// <summary>The folder, in allowed space, that linked attachments are copied into.</summary>
    internal const string AttachmentsFolder = "attachments";

    /// <summary>A size, in mebibytes, that the refusal text is not expected to hold otherwise; it marks where the size goes.</summary>
    private const long Sentinel = 987654L;

    /// <summary>How long an upload may sit idle before the sweep deletes it.</summary>
    internal static readonly TimeSpan IdleExpiry = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan Sweep = TimeSpan.FromMinutes(1);

    /// <summary>How often a pending workspace is rechecked; workspaces settle in moments, not seconds.</summary>
    private static readonly TimeSpan WorkspacePoll = TimeSpan.FromMilliseconds(250);

    private readonly IPersist persistence;
    private readonly IAttachments attachments;
    private readonly IFileAccess files;
    private readonly IDataStore dataStore;
    private readonly ISessionManager sessions;
    private readonly TimeProvider time;
    private readonly ILogger logger;
    private readonly object gate = new();
    private readonly Dictionary<Guid, Upload> uploads = [];
    private readonly Dictionary<Guid, NotedPaths> noted = [];
    private ITimer? timer;

    public RemoteFiles(IPersist persistence, IAttachments attachments, IFileAccess files, IDataStore dataStore, ISessionManager sessions, TimeProvider time, ILogger logger)
    {
        this.persistence = persistence;
        this.attachments = attachments;
        this.files = files;
        this.dataStore = dataStore;
        this.sessions = sessions;
        this.time = time;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A host that exits mid-upload strands its chunks; they serve no one on the next start.
        IReadOnlyList<string> stranded = await persistence.EnumerateAsync(StoreName, string.Empty, cancellationToken).ConfigureAwait(false);
        foreach (string asset in stranded) await persistence.DeleteAsync(StoreName, asset, cancellationToken).ConfigureAwait(false);
        // The sweep first runs one minute after start and then every minute.
        lock (gate) timer = time.CreateTimer(_ => ExpireAsync(), null, Sweep, Sweep);
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // The timer is stopped before the hashes are disposed, so a sweep already running may
            // still delete chunks but finds the dictionary empty.
            timer?.Dispose();
            timer = null;
            foreach (Upload upload in uploads.Values) upload.Hash.Dispose();
            uploads.Clear();
        }
        return ValueTask.CompletedTask;
    }

    public RemoteAttachmentRules Rules => From(attachments.Rules);

    public AttachmentRules HostRules => attachments.Rules;

    /// <summary>The host's rules in their shareable form, worded the way the paperclip refuses.</summary>
    internal static RemoteAttachmentRules From(AttachmentRules rules) => new(
        ImageExtensions: rules.ImageExtensions,
        MaxImageBytes: rules.MaxImageBytes,
        MaxDocumentBytes: rules.MaxDocumentBytes,
        ImageTooLargeTemplate: Template(rules, "x" + (rules.ImageExtensions.Count > 0 ? rules.ImageExtensions[0] : ".png")),
        DocumentTooLargeTemplate: Template(rules, "x.document"));

    public void Begin(string sender, RemoteFileBegin begin)
    {
        // Only the file-name part is kept, so any directory the phone sends is dropped.
        string name = Path.GetFileName((begin.Name ?? string.Empty).Trim());
        if (name.Length == 0) throw new ArgumentException("The file has no name.");
        if (begin.Length < 0) throw new ArgumentException("The file's length cannot be negative.");
        // The size and type rules are checked against the declared length before anything is
        // stored.
        if (Rules.Refusal(name, begin.Length) is { } blame) throw new ArgumentException(blame);
        lock (gate)
        {
            // An id already in use is refused instead of replacing an upload that is in flight.
            if (uploads.ContainsKey(begin.UploadId)) throw new ArgumentException("The upload id is already in use.");
            uploads[begin.UploadId] = new Upload(begin.UploadId, sender, name, begin.Length, time.GetUtcNow());
        }
    }

    public async Task ChunkAsync(string sender, RemoteFileChunk chunk, CancellationToken cancellationToken)
    {
        Upload upload = Open(sender, chunk.UploadId);
        byte[] data = chunk.Data ?? [];
        // Chunks arrive in order over the connection's one stream; anything else is confusion and
        // spooled bytes cannot be taken back.
        if (chunk.Index != upload.Chunks || data.Length > 1572864 || upload.Received + data.Length > upload.Length)
        {
            // The whole upload goes, not just this chunk, so the phone must restart from the
            // beginning.
            await DeleteAsync(upload).ConfigureAwait(false);
            throw new ArgumentException("The file did not arrive intact. Send it again.");
        }
        // The chunk is saved before the hash and counters move; if saving throws, the upload still
        // expects this same index.
        using (MemoryStream content = new(data, false))
            await persistence.SaveAsync(StoreName, Asset(upload.Id, upload.Chunks), content, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            // Hash and counters change together under the lock so EndAsync and the sweep never see
            // them half-updated.
            upload.Hash.AppendData(data);
            upload.Received += data.Length;
            upload.Chunks++;
            upload.Touched = time.GetUtcNow();
        }
    }

    public async Task EndAsync(string sender, RemoteFileEnd end)
    {
        Upload upload = Open(sender, end.UploadId);
        string digest;
        lock (gate) digest = Convert.ToHexStringLower(upload.Hash.GetCurrentHash());
        // The digest is compared case-insensitively, so the phone may send upper- or lower-case
        // hex.
        if (upload.Received != upload.Length || !string.Equals(digest, end.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await DeleteAsync(upload).ConfigureAwait(false);
            throw new ArgumentException("The file did not arrive intact. Send it again.");
        }
        // Once Complete is set, Open refuses further chunks or a second end; only Take accepts the
        // upload from here.
        lock (gate) { upload.Complete = true; upload.Touched = time.GetUtcNow(); }
    }

    public async Task<T> SendAsync<T>(string sender, Guid sessionId, IReadOnlyList<Guid> uploadIds, TimeSpan? workspaceWait, Func<IReadOnlyList<PersonSendFile>, Task<T>> send, CancellationToken cancellationToken)
    {
        // Take marks every upload InUse or throws before any is marked, so one unknown id fails
        // the whole send without claiming the others.
        Upload[] taken = Take(sender, uploadIds ?? []);
        List<Stream> contents = [];
        try
        {
            // An attached file lands in the session's isolated workspace when it has one, in a folder
            // excluded from source control; otherwise it is handed over as content. A workspace still
            // being prepared gets a wait first.
            IReadOnlyList<PersonSendFile> placed = taken.Length == 0 ? [] : await PlaceAsync(sessionId, taken, contents, workspaceWait, cancellationToken).ConfigureAwait(false);
            return await send(placed).ConfigureAwait(false);
        }
        finally
        {
            // Streams are disposed before the uploads are deleted, and both happen whether send
            // succeeds or throws.
            foreach (Stream content in contents) await content.DisposeAsync().ConfigureAwait(false);
            // Uploads are deleted even after a successful send; an upload id is good for one send
            // only.
            foreach (Upload upload in taken) await DeleteAsync(upload).ConfigureAwait(false);
        }
    }

    public async Task<RemoteFileData?> ReadLinkedAsync(Guid sessionId, string path, int index, CancellationToken cancellationToken)
    {
        if (index < 0) throw new ArgumentException("The chunk index cannot be negative.");
        // Only a file a message already names is answerable — the same reference the note promised
        // the model, never an arbitrary path.
        (Stream? stream, FileEntry? entry) = await OpenLinkedAsync(sessionId, path, cancellationToken).ConfigureAwait(false);
        try
        {
            // A length of -1 means the size is unknown, and the end of the file is then found by
            // reading.
            long length = entry.Size ?? (stream.CanSeek ? stream.Length : -1);
            // The offset is computed in long so a large index cannot overflow; index 2 starts at
            // 3145728.
            long offset = index * 1572864L;
            // An offset equal to the length is allowed and yields an empty final chunk, which
            // covers an empty file at index 0.
            if (length >= 0 && offset > length) throw new ArgumentException("The chunk index is past the end of the file.");
            await SkipAsync(stream, offset, cancellationToken).ConfigureAwait(false);
            byte[] buffer = new byte[1572864];
            int filled = 0;
            // One read may return fewer bytes than asked, so the buffer keeps filling until it is
            // full or the stream ends.
            while (filled < buffer.Length)
            {
                int count = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
                if (count == 0) break;
                filled += count;
            }
            // A file whose size the file system could not state is done where its bytes run out.
            if (length < 0) length = offset + filled;
            // A chunk is marked last when it reaches the length; for a 2000000-byte file, index 1
            // holds 427136 bytes and is last.
            return new RemoteFileData(index, offset + filled >= length, length, buffer[..filled]);
        }
        finally { if (stream is not null) await stream.DisposeAsync(); }
    }

    public async Task<T> UseUploadAsync<T>(string sender, Guid uploadId, Func<string, Task<T>> use, CancellationToken cancellationToken)
    {
        // Take throws when the upload is unknown, incomplete or already in use, so only a finished
        // upload reaches the temporary directory.
        Upload upload = Take(sender, [uploadId])[0];
        string parent = await dataStore.GetSharedTemporaryDirectoryAsync(cancellationToken).ConfigureAwait(false);
        // The directory is named after the upload id, so two uploads with the same file name never
        // share a folder.
        string holder = Path.Combine(parent, "remote-upload-" + upload.Id.ToString("N"));
        try
        {
            string path = Path.Combine(holder, SourceFilesNote.SafeName(upload.Name));
            Directory.CreateDirectory(holder);
            byte[] bytes = await ReadAllAsync(upload, cancellationToken).ConfigureAwait(false);
            await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
            // The spool copy is no longer needed; what remains is the caller's one written file.
            await DeleteAsync(upload).ConfigureAwait(false);
            return await use(path).ConfigureAwait(false);
        }
        finally
        {
            await DeleteAsync(upload).ConfigureAwait(false);
            // The holder directory and the written file are removed once use returns or throws.
            if (Directory.Exists(holder)) Directory.Delete(holder, true);
        }
    }

    public async Task<Stream?> OpenAsync(Guid sessionId, string path, CancellationToken cancellationToken)
        => (await OpenLinkedAsync(sessionId, path, cancellationToken).ConfigureAwait(false)).Stream;

    private Upload Open(string sender, Guid uploadId)
    {
        // Chunks and ends are accepted only from the sender that began the upload, and only while
        // it is neither complete nor claimed by a send.
        lock (gate) return uploads.TryGetValue(uploadId, out Upload? upload) && upload.Sender == sender && !upload.Complete && !upload.InUse
            ? upload
            : throw new KeyNotFoundException("The upload is not known. Send the file again.");
    }

    private Upload[] Take(string sender, IReadOnlyList<Guid> uploadIds)
    {
        Upload[] taken;
        lock (gate)
        {
            // Duplicate ids in one send find the upload already InUse only after the loop, so each
            // id is checked against state from before this call.
            taken = uploadIds.Select(id => uploads.TryGetValue(id, out Upload? upload) && upload.Sender == sender && upload.Complete && !upload.InUse
                ? upload
                : throw new KeyNotFoundException("A file was not received. Send it again.")).ToArray();
            foreach (Upload upload in taken) upload.InUse = true;
        }
        return taken;
    }

    /// <summary>
    /// Places each completed upload into the session's isolated workspace when the session has one,
    /// after waiting for a workspace still being prepared; otherwise each file is read once into an
    /// in-memory content stream.
    /// </summary>
    /// <param name="taken">The completed uploads, in the order the person attached them.</param>
    /// <param name="contents">Every opened content stream is registered here for caller disposal.</param>
    /// <param name="workspaceWait">
    /// Caller's choice: bound the wait for a pending workspace, or unbounded (<c>null</c>)
    /// to poll until the workspace is ready or cancelled with the caller.
    /// </param>
    private async Task<IReadOnlyList<PersonSendFile>> PlaceAsync(Guid sessionId, Upload[] taken, List<Stream> contents, TimeSpan? workspaceWait, CancellationToken cancellationToken)
    {
        // The session is taken as it stands once the workspace has settled, so isolation is judged
        // on the final working directory.
        SessionSnapshot session = await WaitForWorkspaceAsync(sessions, sessionId, workspaceWait, time, cancellationToken).ConfigureAwait(false);
        ProjectSnapshot? project = await sessions.GetProjectAsync(session.ProjectId, cancellationToken).ConfigureAwait(false);
        // Only a workspace of its own, apart from the project directory, receives the files; any
        // other session gets them as content.
        bool isolated = session.RequestedPolicy.Mode is PermissionMode.Supervised or PermissionMode.Guided
            && session.WorkspaceError is null
            && project is not null
            && session.WorkingDirectory.Length > 0
            && !SamePath(session.WorkingDirectory, project.WorkingDirectory);
        List<PersonSendFile> placed = [];
        if (!isolated)
        {
            foreach (Upload upload in taken)
            {
                // Each file is read fully into memory and registered in contents, so the caller
                // disposes it after the send.
                MemoryStream content = new(await ReadAllAsync(upload, cancellationToken).ConfigureAwait(false), false);
                contents.Add(content);
                placed.Add(new PersonSendFile(upload.Name, null, content));
            }
            return placed;
        }
        IFileScope scope = await files.ForSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"The session {sessionId} does not exist.");
        string folder = Path.Combine(session.WorkingDirectory, AttachmentsFolder);
        // A folder the repository never shares: an untracked attachment must not surface as a change
        // the person never made.
        string ignoreFile = Path.Combine(folder, ".gitignore");
        // The ignore file is written only when absent, so one already in place is left as it is.
        if (await scope.GetInfoAsync(ignoreFile, cancellationToken).ConfigureAwait(false) is null)
            await scope.WriteAsync(ignoreFile, "*\n"u8.ToArray(), new FileWriteOptions(true, true), cancellationToken).ConfigureAwait(false);
        foreach (Upload upload in taken)
        {
            // Each file gets its own directory, so two files the person named the same place their
            // names, not each other's.
            string path = Path.Combine(folder, upload.Id.ToString("D"), SourceFilesNote.SafeName(upload.Name));
            await scope.WriteAsync(path, await ReadAllAsync(upload, cancellationToken).ConfigureAwait(false), new FileWriteOptions(true, true), cancellationToken).ConfigureAwait(false);
            placed.Add(new PersonSendFile(upload.Name, path, null));
        }
        return placed;
    }

    /// <summary>
    /// Waits for a session's pending workspace to settle:
    /// <paramref name="limit"/> bounds the wait, <c>null</c> polls with no deadline until the
    /// workspace is ready or <paramref name="cancellationToken"/> fires.
    /// </summary>
    internal static async Task<SessionSnapshot> WaitForWorkspaceAsync(ISessionManager sessions, Guid sessionId, TimeSpan? limit, TimeProvider time, CancellationToken cancellationToken)
    {
        // With no limit the deadline stays null and only cancellation ends the wait.
        DateTimeOffset? deadline = limit is { } bound ? time.GetUtcNow() + bound : null;
        while (true)
        {
            SessionSnapshot session = await sessions.GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException($"The session {sessionId} does not exist.");
            if (!session.WorkspacePending) return session;
            // The session is read once more before the deadline is checked, so a workspace that
            // settles at the last moment is still used.
            if (deadline is { } stop && time.GetUtcNow() >= stop)
                throw new InvalidOperationException("The session's workspace is still being prepared. Send again in a moment.");
            await Task.Delay(WorkspacePoll, time, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<byte[]> ReadAllAsync(Upload upload, CancellationToken cancellationToken)
    {
        // The buffer is sized from the declared length, which ChunkAsync never lets the received
        // bytes exceed.
        byte[] bytes = new byte[upload.Length];
        int offset = 0, count;
        for (int index = 0; index < upload.Chunks; index++)
        {
            await using Stream chunk = await persistence.OpenReadAsync(StoreName, Asset(upload.Id, index), cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("A file was not received. Send it again.");
            while (offset < bytes.Length && (count = await chunk.ReadAsync(bytes.AsMemory(offset), cancellationToken).ConfigureAwait(false)) > 0) offset += count;
        }
        // Fewer bytes than declared means a chunk went missing from storage, and the file is
        // refused instead of sent short.
        return offset == bytes.Length
            ? bytes
            : throw new InvalidOperationException("The file did not arrive intact. Send it again.");
    }

    private async Task DeleteAsync(Upload upload)
    {
        lock (gate)
        {
            // Only the caller that removes the entry disposes the hash and deletes the chunks, so
            // concurrent deletes of one upload do the work once.
            if (!uploads.Remove(upload.Id)) return;
            upload.Hash.Dispose();
        }
        // Storage calls use no token, so cancelling a request still removes its spooled chunks.
        IReadOnlyList<string> assets = await persistence.EnumerateAsync(StoreName, upload.Id.ToString("N") + "/", CancellationToken.None).ConfigureAwait(false);
        foreach (string asset in assets) await persistence.DeleteAsync(StoreName, asset, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task ExpireAsync()
    {
        DateTimeOffset cutoff = time.GetUtcNow() - IdleExpiry;
        Upload[] stale;
        // Uploads claimed by a send are never expired, however long the send takes.
        lock (gate) stale = uploads.Values.Where(upload => !upload.InUse && upload.Touched < cutoff).ToArray();
        foreach (Upload upload in stale)
        {
            try { await DeleteAsync(upload).ConfigureAwait(false); }
            // A timer callback must never let one upload's failure stop the sweep, but the failure
            // cannot be swallowed either.
            catch (Exception fault) when (fault is not OutOfMemoryException) { RemoteLog.Warning(logger, $"The Remote upload {upload.Id} could not be deleted", fault); }
        }
    }

    /// <summary>
    /// Whether the session's message history links <paramref name="path"/> in a linked-file note —
    /// answered from a kept index that refreshes from the transcript only past the last entry read.
    /// </summary>
    private async Task<bool> IsNotedAsync(Guid sessionId, string path, CancellationToken cancellationToken)
    {
        NotedPaths known;
        lock (gate)
        {
            // The first lookup for a session creates its index; a path already indexed answers
            // without reading the transcript.
            if (!noted.TryGetValue(sessionId, out NotedPaths? existing)) noted[sessionId] = existing = new NotedPaths();
            if (existing.Paths.Contains(path)) return true;
            known = existing;
        }
        long? after = known.LastSequence;
        HashSet<string> found = [];
        while (true)
        {
            TranscriptResult page = await sessions.ReadTranscriptAsync(new ConversationOwner(sessionId), new TranscriptPage(after, 50), cancellationToken).ConfigureAwait(false);
            foreach (TranscriptEntry entry in page.Entries)
            {
                foreach ((string _, string linked) in SourceFilesNote.Read(entry.Text).Files) found.Add(linked);
                // The cursor starts at -1 when nothing has been read yet, and only ever moves to
                // the highest sequence seen, so the next call resumes past every entry already
                // scanned.
                after = Math.Max(after ?? -1, entry.Sequence);
            }
            // An empty page also ends the loop, so a cursor that keeps coming back without entries
            // cannot spin forever.
            if (page.NextCursor is null || page.Entries.Count == 0) break;
        }
        // Only the advance this call observed becomes the kept cursor — a concurrent caller's
        // later advance is never moved backward by an earlier, smaller one.
        lock (gate)
        {
            // The found paths are merged under the lock because another caller may be scanning the
            // same session at the same moment.
            known.Paths.UnionWith(found);
            if (after is not null) known.LastSequence = Math.Max(known.LastSequence ?? -1, after.Value);
            return known.Paths.Contains(path);
        }
    }

    /// <summary>A session's recorded linked-file paths and how far into its history the host has read.</summary>
    private sealed class NotedPaths
    {
        public long? LastSequence { get; set; }

        public HashSet<string> Paths { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>Opens a file that a message in the session links, together with its entry.</summary>
    private async Task<(Stream? Stream, FileEntry? Entry)> OpenLinkedAsync(Guid sessionId, string path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !await IsNotedAsync(sessionId, path, cancellationToken).ConfigureAwait(false)) throw new KeyNotFoundException("No message in this session links that file.");
        (IFileScope scope, FileEntry? entry) = await LocateAsync(sessionId, path, cancellationToken).ConfigureAwait(false);
        return (await scope.OpenReadAsync(path, cancellationToken).ConfigureAwait(false), entry);
    }

    private async Task<(IFileScope Scope, FileEntry? Entry)> LocateAsync(Guid sessionId, string path, CancellationToken cancellationToken)
    {
        IFileScope scope = await files.ForSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"The session {sessionId} does not exist.");
        FileEntry? entry;
        try { entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false); }
        catch (UnauthorizedAccessException) when (attachments.IsAttachmentSnapshot(path)) { entry = null; }
        if (entry is null && attachments.IsAttachmentSnapshot(path))
        {
            // An attachment snapshot the session's scope does not reach is read through the application's.
            scope = await files.ForApplicationAsync(cancellationToken).ConfigureAwait(false);
            entry = await scope.GetInfoAsync(path, cancellationToken).ConfigureAwait(false);
        }
        // A directory or a missing entry is reported as gone, so only a regular file is ever
        // opened.
        return entry is { Kind: FileEntryKind.File } ? (scope, entry) : throw new KeyNotFoundException("The file is gone.");
    }

    /// <summary>
    /// Positions a reader <paramref name="count"/> bytes in: by seeking where the stream can seek,
    /// otherwise by reading and discarding.
    /// </summary>
    private static async Task SkipAsync(Stream stream, long count, CancellationToken cancellationToken)
    {
        if (count == 0) return;
        if (stream.CanSeek)
        {
            // Seeking is absolute from the start, which matches a freshly opened stream.
            stream.Seek(count, SeekOrigin.Begin);
            return;
        }
        byte[] discard = new byte[81920];
        while (count > 0)
        {
            // Each read asks for at most the discard buffer's size, so the cast to int cannot
            // overflow.
            int read = await stream.ReadAsync(discard.AsMemory(0, (int)Math.Min(discard.Length, count)), cancellationToken).ConfigureAwait(false);
            // A stream that ends early leaves the reader at its end, and the caller then reads
            // nothing.
            if (read == 0) return;
            count -= read;
        }
    }

    /// <summary>Whether two roots name one directory, up to directory-separator spelling.</summary>
    private static bool SamePath(string first, string second) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), StringComparison.Ordinal);

    /// <summary>The host's refusal wording for a sample file, with the name and the size replaced by placeholders.</summary>
    private static string Template(AttachmentRules rules, string sample)
    {
        // The byte count is Sentinel mebibytes exactly (987654 × 1048576 = 1035630280704), so the
        // refusal shows the sentinel's digits and the Replace below can find them and swap in
        // "{size}".
        string refusal = rules.TooLarge(sample, 1035630280704L);
        // The refusal is taken to begin with the sample name, so slicing off sample.Length
        // characters leaves the wording after it, and "{name}" takes the name's place.
        return "{name}" + refusal[sample.Length..].Replace(Sentinel.ToString(CultureInfo.InvariantCulture), "{size}", StringComparison.Ordinal);
    }

    private static string Asset(Guid uploadId, int index) =>
        uploadId.ToString("N") + "/" + index.ToString("D6", CultureInfo.InvariantCulture);

    private sealed class Upload(Guid id, string sender, string name, long length, DateTimeOffset touched)
    {
        public Guid Id { get; } = id;

        public string Sender { get; } = sender;

        public string Name { get; } = name;

        public long Length { get; } = length;

        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public long Received { get; set; }

        public int Chunks { get; set; }

        public bool Complete { get; set; }

        public bool InUse { get; set; }

        public DateTimeOffset Touched { get; set; } = touched;
    }
}
