/*
 * Runs file operations on the real filesystem for a scope whose mode, working directory and roots
 * are read live through a snapshot delegate. Paths are turned into real paths and checked with
 * PermissionEvaluator against an execution policy that is fetched again for each check, before
 * anything on disk is touched. Mutations lock every destination through FileMutationCoordinator
 * and publish through AtomicFile with a callback that re-runs the write check, so a permission or
 * link change during staging is caught. Conditional batches resolve, lock, compare hashes and then
 * publish in order. Watches are tracked under a gate so that Dispose can close them all, and after
 * Dispose every snapshot read throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Agent.Host.Core;
using Taldenix.Agent.Host.Core.Agent;
using Taldenix.Agent.Host.Core.Agent.Tools;
using Taldenix.Agent.Host.Core.Permissions;
using Taldenix.Agent.Host.Core.Session;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Host.Infrastructure;

internal sealed class PhysicalFileScope : IManagedFileScope
{
    /// <summary>
    /// The mask holds all twelve Unix mode bits: read, write and execute for user, group and other,
    /// plus setuid, setgid and sticky. SetModeAsync and RequireValid reject any mode that has a bit
    /// outside this mask.
    /// </summary>
    private const UnixFileMode PermissionBits =
        UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead |
        UnixFileMode.GroupExecute | UnixFileMode.GroupWrite | UnixFileMode.GroupRead |
        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead |
        UnixFileMode.StickyBit | UnixFileMode.SetGroup | UnixFileMode.SetUser;

    /// <summary>
    /// Guards the watches set and the closed flag together, so a watch registration and Dispose
    /// cannot interleave.
    /// </summary>
    private readonly object gate;
    private readonly IFileMetadata metadata;
    /// <summary>
    /// Returns the live scope state on every call. Current treats a null result the same as a
    /// closed scope.
    /// </summary>
    private readonly Func<FileScopeSnapshot> readCurrent;
    private readonly Serilog.ILogger logger;
    /// <summary>
    /// The policy is fetched on every permission check, so a policy change takes effect on the next
    /// operation without rebuilding the scope.
    /// </summary>
    private readonly Func<CancellationToken, Task<ExecutionPolicy>> readPolicy;
    /// <summary>
    /// ReadAccessAsync checks this delegate for null and passes a null data store to the evaluator
    /// in that case.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> readDataStore;
    /// <summary>
    /// Every mutating method takes its lock over the resolved destinations after the permission
    /// check and holds it until the disk change is finished.
    /// </summary>
    private readonly FileMutationCoordinator mutations;
    private readonly IFileTrash trash;
    private readonly HashSet<PhysicalFileWatch> watches;
    /// <summary>
    /// Written only under gate. Current reads it with Volatile.Read outside the lock, so a Dispose
    /// on another thread is seen by the next operation.
    /// </summary>
    private bool closed;

    public PhysicalFileScope(
        Func<FileScopeSnapshot> readCurrent,
        Func<CancellationToken, Task<ExecutionPolicy>> readPolicy,
        Serilog.ILogger logger,
        IFileMetadata metadata,
        FileMutationCoordinator mutations,
        IFileTrash trash,
        Func<CancellationToken, Task<string?>> readDataStore)
    {
        gate = new object();
        this.metadata = metadata;
        this.readCurrent = readCurrent;
        this.logger = logger;
        this.readPolicy = readPolicy;
        this.readDataStore = readDataStore;
        this.mutations = mutations;
        this.trash = trash;
        watches = [];
    }

    /// <summary>
    /// Builds a fresh snapshot on each access. The working directory and every root are run through
    /// ToolPaths.Real, so containment checks compare real paths with real paths. Throws
    /// ObjectDisposedException after Dispose or when the delegate yields null, and
    /// InvalidOperationException for an undefined Mode value.
    /// </summary>
    private FileScopeSnapshot Current
    {
        get
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref closed), this);
            var state = readCurrent() ?? throw new ObjectDisposedException(nameof(PhysicalFileScope));
            if (!Enum.IsDefined(state.Mode))
                throw new InvalidOperationException("Unknown file permission mode.");
            // The with expression copies the snapshot, so the caller's state object is not
            // altered. Roots becomes a read-only wrapper over a new array.
            return state with
            {
                WorkingDirectory = state.WorkingDirectory is null ? null : ToolPaths.Real(state.WorkingDirectory),
                Roots = Array.AsReadOnly(state.Roots.Select(root => root with { Path = ToolPaths.Real(root.Path) }).ToArray()),
            };
        }
    }

    /// <summary>
    /// Performs no permission check and reads no policy. It only hands back the canonicalized
    /// state.
    /// </summary>
    public Task<FileScopeSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Current);
    }

    public async Task<FileEntry> GetInfoAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // ResolveReadAsync follows every link, including one at the end of the path, so the entry
        // described is the final target.
        var resolved = await ResolveReadAsync(path, cancellationToken).ConfigureAwait(false);
        return Info(resolved);
    }

    public async Task<FileInspection> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        // Touching Current here throws for a closed scope before the policy await. Current is read
        // again afterwards so that the state used is the latest one.
        _ = Current;
        var (policy, dataStore) = await ReadAccessAsync(cancellationToken).ConfigureAwait(false);
        var state = Current;
        if (!Path.IsPathFullyQualified(path) && state.WorkingDirectory is null)
            throw new ArgumentException(
                "Application file access requires an absolute path.",
                nameof(path));
        // GetFullPath collapses dot segments without reading the disk, and trimming the trailing
        // separator makes GetFileName return the last name. For example, "/w/a/../b/" becomes
        // "/w/b".
        var lexical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            Path.IsPathFullyQualified(path) ? path : Path.Combine(state.WorkingDirectory!, path)));
        var parent = Path.GetDirectoryName(lexical);
        // The parent is null only for a filesystem root. In that case the root stands as its own
        // resolved form.
        var resolvedParent = parent is null ? lexical : ToolPaths.Real(parent);
        // Only the parent is made real and the last name is kept, so a symbolic link at the end is
        // described as the link itself. Example: "/w/link" pointing to "/other/x" gives resolved
        // "/w/link" with kind SymbolicLink, while target below becomes "/other/x".
        var resolved = resolvedParent == lexical
            ? lexical
            : Path.Combine(resolvedParent, Path.GetFileName(lexical));
        // The entry itself must lie inside a root. A target outside the roots is reported further
        // down rather than thrown.
        if (!InWorkspace(resolved, state))
            throw new UnauthorizedAccessException("The path is outside the owner's workspace.");
        // Read permission is checked on the real parent directory. The entry's own kind is read
        // without a separate check.
        RequireReadable(resolvedParent, policy, dataStore);
        var kind = Kind(resolved);
        var target = ToolPaths.Real(lexical);
        // A target outside every root comes back flagged as outside, with no target kind and no
        // evidence, and it is never opened.
        if (!InWorkspace(target, state))
            return new(lexical, kind, target, false, null, null);
        // A target inside the workspace must also be readable, otherwise the call throws even
        // though the link itself was allowed.
        RequireReadable(target, policy, dataStore);
        var targetKind = Kind(target);
        // Evidence is computed only for regular files, and it reads the whole file to hash it.
        FileChangeEvidence? evidence = targetKind == FileInspectionKind.File
            ? await Evidence(target, cancellationToken).ConfigureAwait(false)
            : null;
        return new(lexical, kind, target, true, targetKind, evidence);
    }

    /// <summary>
    /// Each child is resolved to its real path and checked on its own. Denied children are skipped
    /// without error, and children that vanish before Info runs are dropped because Info returns
    /// null. A linked child therefore appears under its target path, and the result is sorted
    /// ordinally by that path.
    /// </summary>
    public async Task<IReadOnlyList<FileEntry>> ListAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _ = Current;
        var (policy, dataStore) = await ReadAccessAsync(cancellationToken).ConfigureAwait(false);
        var resolved = ResolveRead(directory, policy, dataStore);
        var entries = new List<FileEntry>();
        // A missing directory makes the enumeration throw DirectoryNotFoundException, which
        // propagates to the caller.
        foreach (var child in Directory.EnumerateFileSystemEntries(resolved))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string resolvedChild;
            try { resolvedChild = ResolveRead(child, policy, dataStore); }
            catch (UnauthorizedAccessException) { continue; }
            if (Info(resolvedChild) is { } entry) entries.Add(entry);
        }
        return entries.OrderBy(e => e.Path, StringComparer.Ordinal).ToArray();
    }

    public async Task<Stream> OpenReadAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolved = await ResolveReadAsync(path, cancellationToken).ConfigureAwait(false);
        // Info returns null for a missing entry, so a path that vanished after the read check
        // becomes FileNotFoundException.
        var info = Info(resolved) ?? throw new FileNotFoundException("The file does not exist.", resolved);
        if (info.Kind != FileEntryKind.File)
            throw new IOException("Only ordinary files can be opened for reading.");
        // Sharing ReadWrite and Delete leaves other writers and deleters unblocked while the
        // stream is open. The caller owns and disposes the stream.
        return new FileStream(
            resolved,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            81920,
            FileOptions.Asynchronous);
    }

    public async Task WriteAsync(
        string path,
        Stream content,
        FileWriteOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        cancellationToken.ThrowIfCancellationRequested();
        // With no options given, an existing file is overwritten and missing parent directories
        // are not created.
        options ??= new(Overwrite: true, CreateParentDirectories: false);
        var permission = await ResolveWriteAsync(path, cancellationToken).ConfigureAwait(false);
        // Require throws UnauthorizedAccessException when the write was refused, before any lock
        // is taken.
        var destination = permission.Require();
        await using var locked = await mutations.LockAsync([destination], cancellationToken).ConfigureAwait(false);
        // The destination kind is checked only after the lock is held, so another locked writer
        // cannot change it between the check and the write.
        var existing = Info(destination);
        if (existing is not null && existing.Kind != FileEntryKind.File)
            throw new IOException("Only ordinary file destinations can be replaced.");
        if (options.CreateParentDirectories)
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await AtomicFile.WriteAsync(destination, content, options.Overwrite, async token =>
        {
            // The path is resolved again from the caller's original text, not from destination. A
            // repointed link or a moved working directory therefore shows up as a different
            // destination and fails the write. plannedAbsent is false, so a mismatch is reported
            // as IOException.
            var refusal = await RefusalAtPublishAsync(path, destination, false, token).ConfigureAwait(false);
            if (refusal is not null) throw refusal;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteAsync(
        string path,
        ReadOnlyMemory<byte> content,
        FileWriteOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // The bytes are copied into a read-only MemoryStream so that the stream overload does all
        // the checking and publishing.
        using var source = new MemoryStream(content.ToArray(), false);
        await WriteAsync(path, source, options, cancellationToken).ConfigureAwait(false);
    }

    public async Task CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var permission = await ResolveWriteAsync(path, cancellationToken).ConfigureAwait(false);
        // No mutation lock is taken here. Directory.CreateDirectory also creates missing
        // intermediate directories and does nothing when the directory already exists.
        Directory.CreateDirectory(permission.Require());
    }

    public async Task<ConditionalWriteBatchResult> WriteConditionalBatchAsync(
        IReadOnlyList<ConditionalFileWrite> writes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(writes);
        // Every item is validated before any path is resolved, so one malformed item throws for
        // the whole batch instead of becoming a Refused item.
        foreach (var write in writes) RequireValid(write);
        cancellationToken.ThrowIfCancellationRequested();
        // Lowercase hex SHA-256 of each new content. It is compared with the current file hash to
        // detect unchanged writes, and it is reported as the after-hash once a write is applied.
        var contents = writes
            .Select(write => Convert.ToHexStringLower(SHA256.HashData(write.Content)))
            .ToArray();

        var resolved = await ResolveAsync(writes, cancellationToken).ConfigureAwait(false);
        // A permission refusal or duplicate path ends the batch before any lock is taken. Every
        // other item is reported NotAttempted with no before-hash.
        if (EndedBeforeStaging(writes, index => resolved[index].Stop, _ => null) is { } denied) return denied;
        await using var locked = await mutations.LockAsync(
            [.. resolved.Select(write => write.Destination!)],
            cancellationToken).ConfigureAwait(false);

        var planned = new PlannedWrite[writes.Count];
        // The checks run one at a time under the lock, so each observed hash is the state that the
        // publish phase compares against.
        for (var index = 0; index < writes.Count; index++)
            planned[index] = await CheckAsync(
                writes[index],
                resolved[index].Destination!,
                contents[index],
                cancellationToken).ConfigureAwait(false);
        // The second stop pass reports each item's observed hash, because the files have been read
        // by now.
        if (EndedBeforeStaging(writes, index => planned[index].Stop, index => planned[index].Current) is { } refused)
            return refused;
        return await PublishAsync(writes, contents, planned).ConfigureAwait(false);
    }

    public async Task<FileOperationOutcome> MoveAsync(
        string source, string destination, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Passing false for finalLink resolves both endpoints to the entries themselves, so a
        // symbolic link is moved as a link and not as its target.
        var from = (await ResolveWriteAsync(source, false, cancellationToken).ConfigureAwait(false)).Require();
        var to = (await ResolveWriteAsync(destination, false, cancellationToken).ConfigureAwait(false)).Require();
        await using var locked = await mutations.LockAsync([from, to], cancellationToken).ConfigureAwait(false);
        var kind = EntryKind(from);
        if (kind is null) return FileOperationOutcome.Missing;
        // An existing destination is never replaced. The caller gets DestinationExists back
        // instead of an exception.
        if (EntryKind(to) is not null) return FileOperationOutcome.DestinationExists;
        switch (kind.Value)
        {
            case FileKind.Directory:
                // In Auto mode, moving a directory is refused when it holds an existing
                // write-denied root, because that root would move with it.
                await RequireWritableSubtreeAsync(from, cancellationToken).ConfigureAwait(false);
                Directory.Move(from, to);
                break;
            case FileKind.SymbolicLink:
                // The link is recreated with its stored target text and the original is then
                // deleted. A relative target is kept verbatim and resolves from the link's new
                // location.
                File.CreateSymbolicLink(to, new FileInfo(from).LinkTarget!);
                File.Delete(from);
                break;
            default:
                File.Move(from, to, false);
                break;
        }
        return FileOperationOutcome.Done;
    }

    public async Task<FileOperationOutcome> CopyAsync(
        string source, string destination, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The source is read-checked in entry form and is not locked. Only the destination is
        // locked against other mutations.
        var from = await ResolveEntryReadAsync(source, cancellationToken).ConfigureAwait(false);
        var to = (await ResolveWriteAsync(destination, false, cancellationToken).ConfigureAwait(false)).Require();
        await using var locked = await mutations.LockAsync([to], cancellationToken).ConfigureAwait(false);
        var kind = EntryKind(from);
        if (kind is null) return FileOperationOutcome.Missing;
        if (EntryKind(to) is not null) return FileOperationOutcome.DestinationExists;
        // The list starts with the root under an empty relative name. Example: copying a directory
        // holding "a/x" and "b" yields ("", Directory), ("a", Directory), ("a/x", Regular), ("b",
        // Regular), so every directory is created before its children.
        var entries = new List<(string Relative, FileKind Kind)> { ("", kind.Value) };
        if (kind == FileKind.Directory) ListTree(from, "", entries, cancellationToken);
        foreach (var entry in entries)
        {
            var target = entry.Relative.Length == 0 ? to : Path.Combine(to, entry.Relative);
            var copyFrom = entry.Relative.Length == 0 ? from : Path.Combine(from, entry.Relative);
            switch (entry.Kind)
            {
                case FileKind.Directory:
                    Directory.CreateDirectory(target);
                    break;
                case FileKind.SymbolicLink:
                    File.CreateSymbolicLink(target, new FileInfo(copyFrom).LinkTarget!);
                    break;
                // Alias entries are copied with File.Copy like regular files. Any other kind
                // throws partway through, and the entries already copied stay in place.
                case FileKind.Regular or FileKind.Alias:
                    File.Copy(copyFrom, target, false);
                    break;
                default:
                    throw new IOException($"'{copyFrom}' is not a file, folder or link, so it cannot be copied.");
            }
        }
        return FileOperationOutcome.Done;
    }

    public async Task<FileOperationOutcome> SetModeAsync(
        string path, UnixFileMode mode, CancellationToken cancellationToken = default)
    {
        // The mask is checked before any path resolution or disk access.
        if ((mode & ~PermissionBits) != 0)
            throw new ArgumentException("A mode holds only Unix permission bits.", nameof(mode));
        cancellationToken.ThrowIfCancellationRequested();
        // This overload follows a link at the end of the path, so the mode is applied to the
        // link's target.
        var target = (await ResolveWriteAsync(path, cancellationToken).ConfigureAwait(false)).Require();
        await using var locked = await mutations.LockAsync([target], cancellationToken).ConfigureAwait(false);
        if (EntryKind(target) is null) return FileOperationOutcome.Missing;
        FileModes.Current.Write(target, mode);
        return FileOperationOutcome.Done;
    }

    public async Task<FileOperationOutcome> MoveToTrashAsync(string path, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resolved in entry form, so a link is trashed as a link and its target is left alone.
        var entry = (await ResolveWriteAsync(path, false, cancellationToken).ConfigureAwait(false)).Require();
        await using var locked = await mutations.LockAsync([entry], cancellationToken).ConfigureAwait(false);
        if (EntryKind(entry) is null) return FileOperationOutcome.Missing;
        if (EntryKind(entry) == FileKind.Directory)
            await RequireWritableSubtreeAsync(entry, cancellationToken).ConfigureAwait(false);
        await trash.MoveToTrashAsync(entry, cancellationToken).ConfigureAwait(false);
        return FileOperationOutcome.Done;
    }

    public async Task<IFileWatch> WatchAsync(FileWatchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Enum.IsDefined(request.Kind))
            throw new ArgumentException("Unknown watch kind.", nameof(request));
        if (request.Kind == FileWatchKind.File && request.IncludeSubdirectories)
            throw new ArgumentException("Recursive observation applies only to directories.", nameof(request));
        // Resolution awaits the policy outside the lock. closed is checked again inside because
        // Dispose may have run during that await.
        var path = await ResolveReadAsync(request.Path, cancellationToken).ConfigureAwait(false);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            // The watch receives a live snapshot getter, a delegate that repeats the read check on
            // the same resolved path, and RemoveWatch so it can unregister itself.
            var watch = new PhysicalFileWatch(
                path,
                request,
                () => Current,
                async token => { await ResolveReadAsync(path, token).ConfigureAwait(false); },
                logger,
                RemoveWatch);
            watches.Add(watch);
            return watch;
        }
    }

    /// <summary>
    /// Idempotent: only the first call copies and clears the watch set. The watches are closed
    /// after the lock is released, and a later RemoveWatch for one of them does nothing because the
    /// set no longer holds it.
    /// </summary>
    public void Dispose()
    {
        PhysicalFileWatch[] owned;
        lock (gate)
        {
            if (closed) return;
            closed = true;
            owned = [.. watches];
            watches.Clear();
        }
        foreach (var watch in owned) watch.CloseScope();
    }

    private void RemoveWatch(PhysicalFileWatch watch) { lock (gate) watches.Remove(watch); }
    /// <summary>
    /// Follows every link in the path, including the last name, through Canonical.
    /// </summary>
    private string Resolve(string path)
    { ArgumentException.ThrowIfNullOrWhiteSpace(path); return Canonical(path, Current); }
    /// <summary>
    /// A relative path is joined to the working directory, so "src/a.cs" under "/w" becomes the
    /// real form of "/w/src/a.cs". Without a working directory only fully qualified paths are
    /// accepted.
    /// </summary>
    private static string Canonical(string path, FileScopeSnapshot state)
    {
        if (!Path.IsPathFullyQualified(path) && state.WorkingDirectory is null)
            throw new ArgumentException(
                "Application file access requires an absolute path.",
                nameof(path));
        return ToolPaths.Real(Path.IsPathFullyQualified(path)
            ? path
            : Path.Combine(state.WorkingDirectory!, path));
    }

    private Task<WritePermission> ResolveWriteAsync(string path, CancellationToken cancellationToken) =>
        ResolveWriteAsync(path, true, cancellationToken);

    /// <summary>
    /// The snapshot is read before and after the policy await, and the loop repeats until mode,
    /// working directory and roots match. This way the policy and the scope state used for the
    /// decision belong to the same moment. The policy object itself is not compared.
    /// </summary>
    private async Task<WritePermission> ResolveWriteAsync(
        string path, bool finalLink, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        FileScopeSnapshot before;
        ExecutionPolicy policy;
        string? dataStore;
        FileScopeSnapshot state;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            before = Current;
            (policy, dataStore) = await ReadAccessAsync(cancellationToken).ConfigureAwait(false);
            state = Current;
        }
        while (state.Mode != before.Mode || state.WorkingDirectory != before.WorkingDirectory ||
               !state.Roots.SequenceEqual(before.Roots));
        // finalLink chooses between Canonical, which follows a link at the end, and Entry, which
        // passes the lexical full path to PathRules.ResolveEntry.
        var resolved = finalLink ? Canonical(path, state) : Entry(path, state);
        var input = new PrimaryInput(PrimaryInputKind.Filesystem, resolved);
        // The two calls differ only in the slot that receives policy.WritableRoots and in whether
        // WriteDeniedRoots is supplied. In Ask mode the first roots slot gets an empty list.
        var decision = state.Mode == PermissionMode.Ask
            ? PermissionEvaluator.Decide(
                [], state.Mode, ToolEffect.Write, input,
                Array.Empty<string>(), null, false, policy.WritableRoots, dataStore)
            : PermissionEvaluator.Decide(
                [], state.Mode, ToolEffect.Write, input,
                policy.WritableRoots, null, false, null, dataStore, policy.WriteDeniedRoots);
        // Any decision other than Allow becomes a refusal string, with a fallback text when the
        // evaluator gives no reason. Callers either call Require or read Refusal.
        return new(resolved, decision.Action == PermissionAction.Allow ? null : decision.Reason ?? "The write is refused.");
    }

    /// <summary>
    /// Has an effect only in Auto mode. It checks the directory itself and every write-denied root
    /// that lies inside it. Example: moving "/w/app" while "/w/app/secrets" is a denied root that
    /// exists throws with the name of the root that ExecutionPolicyWrites.DenyingRoot returns.
    /// </summary>
    private async Task RequireWritableSubtreeAsync(string directory, CancellationToken cancellationToken)
    {
        FileScopeSnapshot before;
        ExecutionPolicy policy;
        FileScopeSnapshot state;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            before = Current;
            policy = (await ReadAccessAsync(cancellationToken).ConfigureAwait(false)).Policy;
            state = Current;
        }
        while (state.Mode != before.Mode || state.WorkingDirectory != before.WorkingDirectory ||
               !state.Roots.SequenceEqual(before.Roots));
        if (state.Mode != PermissionMode.Auto) return;
        foreach (var location in policy.WriteDeniedRoots.Prepend(directory))
        {
            if (!PathContainment.IsWithin(location, directory)) continue;
            // A denied root that does not exist on disk is skipped. The directory itself is always
            // checked.
            if (location != directory && !File.Exists(location) && !Directory.Exists(location)) continue;
            var denyingRoot = ExecutionPolicyWrites.DenyingRoot(
                policy.WritableRoots, policy.WriteDeniedRoots, location);
            if (denyingRoot is not null)
                throw new UnauthorizedAccessException(
                    $"{denyingRoot} is granted Read: this session can read it but not change it.");
        }
    }
    /// <summary>
    /// Applies the same absolute-path rule as Canonical, but hands the lexical path to
    /// PathRules.ResolveEntry instead of ToolPaths.Real.
    /// </summary>
    private static string Entry(string path, FileScopeSnapshot state)
    {
        if (!Path.IsPathFullyQualified(path) && state.WorkingDirectory is null)
            throw new ArgumentException(
                "Application file access requires an absolute path.",
                nameof(path));
        var lexical = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            Path.IsPathFullyQualified(path) ? path : Path.Combine(state.WorkingDirectory!, path)));
        return PathRules.Current.ResolveEntry(lexical);
    }
    /// <summary>
    /// The entry form is used so that CopyAsync copies a link as a link. The read check runs on
    /// that same entry path.
    /// </summary>
    private async Task<string> ResolveEntryReadAsync(
        string path,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _ = Current;
        var (policy, dataStore) = await ReadAccessAsync(cancellationToken).ConfigureAwait(false);
        var resolved = Entry(path, Current);
        RequireReadable(resolved, policy, dataStore);
        return resolved;
    }
    private FileKind? EntryKind(string path)
    { try { return metadata.Read(path); } catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return null; } }
    /// <summary>
    /// Walks the tree depth-first, sorting each directory's children ordinally. It recurses only
    /// where metadata reports Directory, and it builds relative names with Path.Combine.
    /// </summary>
    private void ListTree(string root, string relative, List<(string, FileKind)> entries,
        CancellationToken cancellationToken)
    {
        foreach (var child in Directory.EnumerateFileSystemEntries(
                     relative.Length == 0 ? root : Path.Combine(root, relative)).Order(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = relative.Length == 0 ? Path.GetFileName(child) : Path.Combine(relative, Path.GetFileName(child));
            var kind = metadata.Read(child);
            entries.Add((name, kind));
            if (kind == FileKind.Directory) ListTree(root, name, entries, cancellationToken);
        }
    }

    /// <summary>
    /// Re-resolves the caller's original path rather than the planned destination, and returns the
    /// problem instead of throwing it. The result is null when the write is still allowed and still
    /// lands on the same file. A refusal becomes UnauthorizedAccessException. A different
    /// destination becomes CreatedMeanwhileException when nothing was expected there and the new
    /// destination exists, and IOException otherwise.
    /// </summary>
    private async Task<Exception?> RefusalAtPublishAsync(
        string path, string destination, bool plannedAbsent, CancellationToken cancellationToken)
    {
        var permission = await ResolveWriteAsync(path, cancellationToken).ConfigureAwait(false);
        if (permission.Refusal is { } refusal) return new UnauthorizedAccessException(refusal);
        if (string.Equals(permission.Destination, destination, StringComparison.Ordinal)) return null;
        return plannedAbsent && Path.Exists(permission.Destination)
            ? new CreatedMeanwhileException()
            : new IOException("The destination changed while its contents were being staged.");
    }

    /// <summary>
    /// A distinct IOException subtype, so the batch publish can report a file that appeared during
    /// staging as Conflict instead of Failed.
    /// </summary>
    private sealed class CreatedMeanwhileException() : IOException("The file already exists.");

    /// <summary>
    /// A null Refusal means the write to Destination is allowed.
    /// </summary>
    private readonly record struct WritePermission(string Destination, string? Refusal)
    {
        public string Require() =>
            Refusal is null ? Destination : throw new UnauthorizedAccessException(Refusal);
    }

    /// <summary>
    /// Normally holds either a destination or a stop item. After duplicate marking, an entry can
    /// hold both.
    /// </summary>
    private sealed record ResolvedWrite(string? Destination, ConditionalWriteItem? Stop);

    /// <summary>
    /// Current is the hash observed under the lock. Mode is the mode to apply at publish. Unchanged
    /// means the publish can be skipped.
    /// </summary>
    private sealed record PlannedWrite(
        string Destination,
        string? Current,
        UnixFileMode? Mode,
        bool Unchanged,
        ConditionalWriteItem? Stop);

    // A batch applies through per-file publishes that cannot be one atomic
    // step on a filesystem, so: every requested path is permission-checked
    // before any bytes are staged, and afterwards each publish re-checks the
    // permission and observes the file -- under the lock covering every
    // destination -- immediately before a compare-equal swap.
    private static void RequireValid(ConditionalFileWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.Path);
        ArgumentNullException.ThrowIfNull(write.Content);
        if (write.Mode is { } mode && (mode & ~PermissionBits) != 0)
            throw new ArgumentException("A write's mode holds only Unix permission bits.", nameof(write));
    }

    private async Task<ResolvedWrite[]> ResolveAsync(
        IReadOnlyList<ConditionalFileWrite> writes,
        CancellationToken cancellationToken)
    {
        var resolved = new ResolvedWrite[writes.Count];
        for (var index = 0; index < writes.Count; index++)
        {
            var write = writes[index];
            // Each item runs its own stable-snapshot loop, so a scope change during the batch can
            // give items different views.
            var permission = await ResolveWriteAsync(write.Path, cancellationToken).ConfigureAwait(false);
            resolved[index] = permission.Refusal is { } refusal
                ? new(null, Refused(write.Path, ConditionalWriteRefusal.PermissionDenied, refusal, null))
                : new(permission.Destination, null);
        }
        // Names are compared as exact strings: an alias of another file in
        // the batch is not detected.
        foreach (var group in Enumerable.Range(0, resolved.Length)
                     .Where(e => resolved[e].Destination is not null)
                     .GroupBy(s => resolved[s].Destination!, StringComparer.Ordinal)
                     .Where(group => group.Count() > 1))
        {
            // Every member of a duplicate group is stopped, including the first. Example: if
            // writes 0 and 2 both resolve to "/w/a.txt", both get DuplicatePath and write 1 is
            // reported NotAttempted.
            foreach (var index in group)
                resolved[index] = resolved[index] with
                {
                    Stop = Refused(writes[index].Path, ConditionalWriteRefusal.DuplicatePath,
                        "Another write in this batch names the same file.", null),
                };
        }
        return resolved;
    }

    private async Task<PlannedWrite> CheckAsync(
        ConditionalFileWrite write, string destination, string content, CancellationToken cancellationToken)
    {
        // A destination that exists but is not a regular file is refused before its contents are
        // read.
        var before = Info(destination);
        if (before is not null && before.Kind != FileEntryKind.File)
            return new(destination, null, null, false, Refused(
                write.Path, ConditionalWriteRefusal.NotRegularFile, "Only ordinary file destinations can be replaced.", null));
        // current stays null when the file is absent, or when it vanished between Info and
        // Evidence.
        var current = before is null ? null : (await Evidence(destination, cancellationToken).ConfigureAwait(false))?.Sha256;
        // The parent is checked only for creations. A write with CreateParents skips the check,
        // because the publish creates the parents.
        if (current is null && !write.CreateParents && !Directory.Exists(Path.GetDirectoryName(destination)!))
            return new(destination, null, null, false, Refused(
                write.Path, ConditionalWriteRefusal.ParentMissing, "The parent directory does not exist.", null));
        // The rules: no expected hash and no file means create; no expected hash and an existing
        // file is a conflict; an expected hash and no file is a conflict; differing hashes are a
        // conflict. The comparison ignores case, so "AB12" matches a current "ab12".
        var conditionFailure = (write.ExpectedHash, current) switch
        {
            (null, null) => null,
            (null, not null) => "The file already exists.",
            (_, null) => "The file does not exist.",
            _ when !string.Equals(write.ExpectedHash, current, StringComparison.OrdinalIgnoreCase) => "The file changed since it was read.",
            _ => null,
        };
        if (conditionFailure is not null)
            return new(destination, current, null, false, new(
                write.Path,
                ConditionalWriteOutcome.Conflict,
                current,
                null,
                conditionFailure));
        // Example: if the new content hashes equal to current and no mode was requested, Unchanged
        // is true and publishing skips the file. A new file with no requested mode keeps a null
        // Mode.
        var existingMode = current is null ? null : ModeOf(destination);
        return new(
            destination,
            current,
            write.Mode ?? existingMode,
            current == content && (write.Mode is null || write.Mode == existingMode),
            null);
    }

    private static UnixFileMode? ModeOf(string path) => FileModes.Current.Read(path);

    /// <summary>
    /// Returns null when no item has a stop. Otherwise it returns the full batch in input order,
    /// with each stop item in place and every other item NotAttempted with its observed hash.
    /// </summary>
    private static ConditionalWriteBatchResult? EndedBeforeStaging(
        IReadOnlyList<ConditionalFileWrite> writes,
        Func<int, ConditionalWriteItem?> stop,
        Func<int, string?> current)
    {
        if (!Enumerable.Range(0, writes.Count).Any(index => stop(index) is not null)) return null;
        var items = new List<ConditionalWriteItem>();
        items.AddRange(writes.Select((write, index) =>
            stop(index) ?? NotAttempted(write.Path, current(index))));
        return new(items);
    }

    private async Task<ConditionalWriteBatchResult> PublishAsync(
        IReadOnlyList<ConditionalFileWrite> writes,
        string[] contents,
        PlannedWrite[] plans)
    {
        var items = new ConditionalWriteItem[writes.Count];
        var stopped = false;
        for (var index = 0; index < writes.Count; index++)
        {
            var write = writes[index];
            var plan = plans[index];
            // An unchanged item is reported without touching the disk, with the same hash before
            // and after.
            items[index] = stopped
                ? NotAttempted(write.Path, plan.Current)
                : plan.Unchanged
                    ? new(write.Path, ConditionalWriteOutcome.Unchanged, plan.Current, plan.Current, null)
                    : await PublishAsync(write, contents[index], plan).ConfigureAwait(false);
            // The first outcome other than Applied or Unchanged stops the batch. Later writes are
            // reported NotAttempted, and earlier ones stay published.
            stopped = items[index].Outcome is not (ConditionalWriteOutcome.Applied
                or ConditionalWriteOutcome.Unchanged);
        }
        return new(items);
    }

    /// <summary>
    /// Publishes a single write, passing CancellationToken.None, so the caller's token has no
    /// effect once publishing begins. The overwrite flag is true only when an expected hash was
    /// given, so a creation is told not to replace a file.
    /// </summary>
    private async Task<ConditionalWriteItem> PublishAsync(
        ConditionalFileWrite write, string content, PlannedWrite plan)
    {
        var destination = plan.Destination;
        string? refusal = null;
        try
        {
            if (write.CreateParents) Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await AtomicFile.WriteAsync(destination, write.Content, plan.Mode, write.ExpectedHash is not null,
                async token =>
                {
                    Exception? revoked;
                    // A closed scope makes Current throw ObjectDisposedException. Recording the
                    // refusal first turns that into a PermissionDenied item instead of an escaping
                    // exception.
                    try { revoked = await RefusalAtPublishAsync(write.Path, destination, write.ExpectedHash is null, token).ConfigureAwait(false); }
                    catch (ObjectDisposedException) { refusal = "The file scope closed before the write was published."; throw; }
                    if (revoked is null) return;
                    // CreatedMeanwhileException leaves refusal null on purpose, so it skips the
                    // first catch and is reported as Conflict with the file's present hash.
                    if (revoked is not CreatedMeanwhileException) refusal = revoked.Message;
                    throw revoked;
                }, CancellationToken.None)
                .ConfigureAwait(false);
            return new(write.Path, ConditionalWriteOutcome.Applied, plan.Current, content, null);
        }
        catch (Exception) when (refusal is not null)
        { return Refused(write.Path, ConditionalWriteRefusal.PermissionDenied, refusal, plan.Current); }
        catch (CreatedMeanwhileException created)
        {
            return new(write.Path, ConditionalWriteOutcome.Conflict,
                await HashNowAsync(destination).ConfigureAwait(false), null, created.Message);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A creation that failed while the destination now exists is reported as Conflict with
            // the present hash. Other failures are reported as Failed.
            if (write.ExpectedHash is null && Path.Exists(destination))
                return new(write.Path, ConditionalWriteOutcome.Conflict,
                    await HashNowAsync(destination).ConfigureAwait(false), null, "The file already exists.");
            return new(write.Path, ConditionalWriteOutcome.Failed, plan.Current, null, error.Message);
        }
    }

    /// <summary>
    /// A best-effort hash: null for a missing entry, a non-regular entry, or an I/O or access
    /// error.
    /// </summary>
    private async Task<string?> HashNowAsync(string path)
    {
        try
        {
            var info = Info(path);
            return info?.Kind == FileEntryKind.File
                ? (await Evidence(path, CancellationToken.None).ConfigureAwait(false))?.Sha256
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private static ConditionalWriteItem Refused(string path, ConditionalWriteRefusal refusal, string reason, string? before)
        => new(path, ConditionalWriteOutcome.Refused, before, null, reason, refusal);
    private static ConditionalWriteItem NotAttempted(string path, string? before)
        => new(path, ConditionalWriteOutcome.NotAttempted, before, null, "The batch stopped before this write.");
    /// <summary>
    /// Checks for a closed scope before the await and for cancellation after it, then resolves and
    /// read-checks the path.
    /// </summary>
    private async Task<string> ResolveReadAsync(string path, CancellationToken cancellationToken)
    {
        _ = Current;
        var (policy, dataStore) = await ReadAccessAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return ResolveRead(path, policy, dataStore);
    }

    /// <summary>
    /// The policy is read first, then the data store. A null data-store delegate gives a null data
    /// store.
    /// </summary>
    private async Task<(ExecutionPolicy Policy, string? DataStore)> ReadAccessAsync(
        CancellationToken cancellationToken)
    {
        var policy = await readPolicy(cancellationToken).ConfigureAwait(false);
        return (policy, readDataStore is null ? null : await readDataStore(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The read decision uses the policy's own Mode, not the snapshot's mode. A denial throws
    /// UnauthorizedAccessException carrying the evaluator's reason.
    /// </summary>
    private string ResolveRead(string path, ExecutionPolicy policy, string? dataStore)
    {
        var resolved = Resolve(path);
        var decision = PermissionEvaluator.Decide(
            [], policy.Mode, ToolEffect.Read,
            new(PrimaryInputKind.Filesystem, resolved),
            policy.WritableRoots, policy.ReadableRoots, false, null, dataStore);
        if (decision.Action != PermissionAction.Allow)
            throw new UnauthorizedAccessException(decision.Reason);
        return resolved;
    }
    /// <summary>
    /// A snapshot with no roots puts every path outside the workspace.
    /// </summary>
    private static bool InWorkspace(string path, FileScopeSnapshot state) =>
        state.Roots.Any(root => PathContainment.IsWithin(path, root.Path));
    /// <summary>
    /// Makes the same read decision as ResolveRead, for a path that has already been resolved.
    /// </summary>
    private static void RequireReadable(string path, ExecutionPolicy policy, string? dataStore)
    {
        var decision = PermissionEvaluator.Decide(
            [], policy.Mode, ToolEffect.Read,
            new(PrimaryInputKind.Filesystem, path),
            policy.WritableRoots, policy.ReadableRoots, false, null, dataStore);
        if (decision.Action != PermissionAction.Allow)
            throw new UnauthorizedAccessException(decision.Reason);
    }
    private FileInspectionKind Kind(string path)
    {
        try
        {
            // Alias and any other kind not listed map to Other. A missing entry maps to Missing
            // instead of throwing.
            return metadata.Read(path) switch
            {
                FileKind.Regular => FileInspectionKind.File,
                FileKind.Directory => FileInspectionKind.Directory,
                FileKind.SymbolicLink => FileInspectionKind.SymbolicLink,
                _ => FileInspectionKind.Other,
            };
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return FileInspectionKind.Missing;
        }
    }

    /// <summary>
    /// Returns length, last write time and lowercase hex SHA-256, or null when the file is gone.
    /// Length comes from the open stream, and the shared open does not block writers while hashing.
    /// </summary>
    private static async Task<FileChangeEvidence?> Evidence(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var content = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous);
            // File.GetLastWriteTimeUtc returns a UTC DateTime, so the resulting offset is zero.
            var updatedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(path));
            var hash = await SHA256.HashDataAsync(content, cancellationToken).ConfigureAwait(false);
            return new(content.Length, updatedAt, Convert.ToHexStringLower(hash));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        { return null; }
    }

    private FileEntry? Info(string path)
    {
        // GetAttributes serves only as an existence probe, so a missing entry yields null before
        // the metadata read.
        try { _ = File.GetAttributes(path); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        { return null; }
        // Symbolic links and every kind other than Regular and Directory are reported as Other,
        // and only files carry a length.
        var entryKind = metadata.Read(path) switch
        {
            FileKind.Regular => FileEntryKind.File,
            FileKind.Directory => FileEntryKind.Directory,
            _ => FileEntryKind.Other,
        };
        FileSystemInfo info = entryKind == FileEntryKind.Directory
            ? new DirectoryInfo(path)
            : new FileInfo(path);
        return new(
            path,
            info.Name,
            entryKind,
            entryKind == FileEntryKind.File ? ((FileInfo)info).Length : null,
            new DateTimeOffset(info.LastWriteTimeUtc));
    }
}
