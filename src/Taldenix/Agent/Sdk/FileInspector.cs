/*
 * Inspects one workspace path and reports a symbolic link itself rather than what it points to. It
 * also records size, last-write time and SHA-256 evidence so that later deletes and writes can
 * detect a change made since inspection. Inspect resolves the path through FilePathGuard with the
 * configured access and reports a link's target and whether that target stays inside the
 * workspace; for anything else it reports the path's own kind. CaptureEvidence builds the evidence
 * that VerifyDeleteEvidence and VerifyWriteEvidence compare field by field against a
 * caller-supplied copy. Missing and non-file targets get placeholder evidence: zero size, the
 * clock's time and the hash of empty input.
 */
using System.Security.Cryptography;

namespace Taldenix.Agent.Sdk;

internal sealed class FileInspector
{
    private readonly FileOperationAccess access;
    private readonly string workspaceRoot;
    private readonly SourceControlClient sourceControl;
    private readonly Func<DateTimeOffset> clock;

    public FileInspector(
        FileOperationAccess access,
        string workspaceRoot,
        SourceControlClient sourceControl,
        Func<DateTimeOffset>? clock)
    {
        this.access = access ?? throw new ArgumentNullException(nameof(access));
        this.workspaceRoot = workspaceRoot ?? throw new ArgumentNullException(nameof(workspaceRoot));
        this.sourceControl = sourceControl ?? throw new ArgumentNullException(nameof(sourceControl));
        // Without a clock, evidence for missing, outside or non-file targets is stamped with the
        // current UTC time.
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public FileInspection Inspect(string path)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        var (resolvedPath, root) = FilePathGuard.ResolveTargetPath(workspaceRoot, path, access);
        // The lexical path is made relative to the resolved root and passed through
        // definitions.ToSlash, or is "." when the path is the root itself; for example, root /ws
        // and resolved path /ws/src/a.cs give "src/a.cs".
        var lexicalPath = resolvedPath == root.ResolvedPath ? "." : definitions.ToSlash(Path.GetRelativePath(root.ResolvedPath, resolvedPath));

        // Existence is checked first because File.GetAttributes throws for a path that does not
        // exist.
        if ((File.Exists(resolvedPath) || Directory.Exists(resolvedPath)) && IsSymbolicLink(resolvedPath))
        {
            var target = ResolveSymbolicLinkTarget(resolvedPath);
            var targetInWorkspace = IsInsideWorkspace(target);
            // A link that leaves the workspace reports its absolute target, TargetInWorkspace
            // false, no target kind and placeholder evidence, so nothing outside the workspace is
            // read or hashed.
            if (!targetInWorkspace)
            {
                return new FileInspection(
                    lexicalPath,
                    FileInspectionKind.Symlink,
                    target,
                    false,
                    null,
                    new FileChangeEvidence(0, clock(), EmptyTextSha256()));
            }

            // A target inside the workspace is reported relative to workspaceRoot, and evidence is
            // captured from the target's content only when it is a regular file.
            var relativeTarget = definitions.ToSlash(Path.GetRelativePath(workspaceRoot, target));
            var targetKind = StatTarget(target);
            var evidence = File.Exists(target)
                ? CaptureEvidence(target)
                : new FileChangeEvidence(0, clock(), EmptyTextSha256());
            return new FileInspection(
                lexicalPath,
                FileInspectionKind.Symlink,
                relativeTarget,
                true,
                targetKind,
                evidence);
        }

        var sdkInspectionKind = StatTarget(resolvedPath);
        // None means nothing exists at the resolved path, so only placeholder evidence can be
        // given.
        if (sdkInspectionKind == FileInspectionKind.None)
        {
            return new FileInspection(
                lexicalPath,
                FileInspectionKind.None,
                null,
                false,
                null,
                new FileChangeEvidence(0, clock(), EmptyTextSha256()));
        }

        // Directories and other kinds that are not regular files also get placeholder evidence,
        // because only paths passing File.Exists are hashed.
        return new FileInspection(
            lexicalPath,
            sdkInspectionKind,
            null,
            false,
            null,
            File.Exists(resolvedPath)
                ? CaptureEvidence(resolvedPath)
                : new FileChangeEvidence(0, clock(), EmptyTextSha256()));
    }

    /// <summary>
    /// Throws IOException with the NotFound code when no file exists. Convert.ToHexString yields
    /// uppercase hex, which is why both verifiers compare hashes ignoring case.
    /// </summary>
    internal FileChangeEvidence CaptureEvidence(string path)
    {
        if (!File.Exists(path))
        {
            throw new IOException(FileErrorCodes.NotFound);
        }

        var bytes = File.ReadAllBytes(path);
        var info = new FileInfo(path);
        return new FileChangeEvidence(
            info.Length,
            definitions.ToUtc(info.LastWriteTimeUtc),
            Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// A null expectation is rejected and a link at the path is refused, so a delete passes only
    /// for a regular file whose size, last write time and hash all still match; any difference
    /// throws ChangedBeforeDelete.
    /// </summary>
    internal void VerifyDeleteEvidence(string path, FileChangeEvidence? expected)
    {
        if (expected is null)
        {
            throw new ArgumentException(
                FileErrorCodes.InvalidArgument,
                nameof(expected));
        }

        if (IsSymbolicLink(path))
        {
            throw new InvalidOperationException(FileErrorCodes.NotRegularFile);
        }

        var current = CaptureEvidence(path);
        if (current.Size != expected.Size ||
            current.LastModifiedUtc != expected.LastModifiedUtc ||
            !string.Equals(current.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(FileErrorCodes.ChangedBeforeDelete);
        }
    }

    /// <summary>
    /// A null dictionary or a missing entry skips the check, so writes to paths that were never
    /// inspected go ahead. When evidence exists, the path is resolved with definitions.WriteAccess,
    /// and the file must still exist or CaptureEvidence throws.
    /// </summary>
    internal void VerifyWriteEvidence(
        string path,
        IReadOnlyDictionary<string, FileChangeEvidence>? evidenceByPath)
    {
        var expected = evidenceByPath?.TryGetValue(path, out var value) == true ? value : null;
        if (expected is null)
        {
            return;
        }

        var resolvedPath = FilePathGuard.ResolveTargetPath(
            workspaceRoot,
            path,
            definitions.WriteAccess).ResolvedPath;
        var current = CaptureEvidence(resolvedPath);
        if (current.Size != expected.Size ||
            current.LastModifiedUtc != expected.LastModifiedUtc ||
            !string.Equals(current.Sha256, expected.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(FileErrorCodes.ChangedBeforeWrite);
        }
    }

    /// <summary>
    /// Any reparse point counts, so on Windows, junctions and other reparse points are classed as
    /// links too.
    /// </summary>
    internal static bool IsSymbolicLink(string path) =>
        File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Resolves the link's target, canonicalises it through ResolveExistingTarget and returns the
    /// normalised full path.
    /// </summary>
    private string ResolveSymbolicLinkTarget(string path)
    {
        var linkTarget = FilePathGuard.ResolveLinkTargetPath(path);
        var resolvedTarget = ResolveExistingTarget(linkTarget);
        var realResolvedTarget = FilePathGuard.NormalizePath(Path.GetFullPath(resolvedTarget));
        if (realResolvedTarget != resolvedTarget)
        {
            resolvedTarget = realResolvedTarget;
        }
        return resolvedTarget;
    }

    /// <summary>
    /// Existing files and directories, and targets whose parent is missing, are resolved whole.
    /// When only the parent exists, the parent is canonicalised and the final name reattached; for
    /// example, a dangling link to /ws/out/new.txt with /ws/out present yields the canonical
    /// /ws/out plus new.txt.
    /// </summary>
    private string ResolveExistingTarget(string path)
    {
        if (File.Exists(path))
        {
            return FilePathGuard.ResolveReparseTargetPath(
                workspaceRoot,
                path,
                access).ResolvedPath;
        }
        if (Directory.Exists(path))
        {
            return FilePathGuard.ResolveReparseTargetPath(
                workspaceRoot,
                path,
                access).ResolvedPath;
        }

        var parent = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
        {
            return FilePathGuard.ResolveReparseTargetPath(
                workspaceRoot,
                path,
                access).ResolvedPath;
        }

        var existingName = Path.GetFileName(path);
        var canonicalParent = FilePathGuard.ResolveReparseTargetPath(
            workspaceRoot,
            parent,
            access).ResolvedPath;
        return string.IsNullOrWhiteSpace(existingName)
            ? canonicalParent
            : Path.Combine(canonicalParent, existingName);
    }

    /// <summary>
    /// Membership is tested by attempting a resolution: an InvalidOperationException means outside,
    /// and any other exception propagates to the caller.
    /// </summary>
    private bool IsInsideWorkspace(string path)
    {
        try
        {
            FilePathGuard.ResolveTargetPath(workspaceRoot, path, access);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private FileInspectionKind StatTarget(string path)
    {
        return FilePathGuard.ResolveReparseTargetPath(workspaceRoot, path, access).TargetKind;
    }

    /// <summary>
    /// The SHA-256 of zero bytes, as uppercase hex, marks evidence that has no content behind it.
    /// </summary>
    private static string EmptyTextSha256()
    {
        return Convert.ToHexString(SHA256.HashData([]));
    }
}
