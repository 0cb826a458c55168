/*
 * Loads the full text of the old and new sides of a Git diff for display, along with a label and
 * an optional diagnostic for each side. ReadAsync builds a default result and reads each side
 * through SideAsync. SideAsync gets bytes from ReadBytesAsync, which reads the working tree on
 * disk through the file scope, the staged index, or a resolved commit, with an 8 MiB cap. A file
 * missing from a side gives null text and a "Not in …" label. The listed I/O and argument failures
 * become a diagnostic instead of an exception.
 */
using Taldenix.Agent.Common.UI.Code;
using Taldenix.Agent.Plugin;
using Taldenix.Agent.Sdk;
using Taldenix.Common.Git;

namespace Taldenix.Agent.Plugins.Git;

/// <summary>Obtains complete file text for both sides of a diff.</summary>
internal static class GitDocumentReader
{
    internal static async Task<GitDocumentShown> ReadAsync(GitDocumentRequest request, IGitAccess git,
        IFileScope fileScope, HostScopeTarget owner, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Request paths use forward slashes, so they are converted to the platform separator
        // before joining, e.g. "src/a.cs" becomes worktree\src\a.cs on Windows.
        var file = Path.Combine(request.Worktree, request.Path.Replace('/', Path.DirectorySeparatorChar));
        // This default result is returned with a diagnostic when reading fails, and is the base
        // that the successful results copy with `with`.
        var shown = new GitDocumentShown(request, Path.GetFileName(file), file, null, null, Label(request.New, false),
            null, Path.GetExtension(file).ToLowerInvariant(), null, false);
        // Cancellation and any exception type not in the filter below are not caught and reach the
        // caller.
        try
        {
            // A null Old means a one-sided view, so no old side is read and the old label and text
            // stay null.
            var first = request.Old is null ? null : await SideAsync(request, request.Old, git, file, fileScope,
                owner, cancellationToken).ConfigureAwait(false);
            var second = await SideAsync(request, request.New, git, file, fileScope, owner, cancellationToken).ConfigureAwait(false);
            // The diagnostic applies only when both sides were read and neither has the file.
            // Without an old side, NewLabel keeps its present-form wording even when the new text
            // is null.
            return first is not null && first.Text is null && second.Text is null
                ? shown with { OldLabel = first.Label, NewLabel = second.Label, Diagnostic = "The file is in neither version." }
                : shown with { OldLabel = first?.Label, OldText = first?.Text, NewLabel = first is null ? shown.NewLabel : second.Label, NewText = second.Text };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // On failure both texts stay null and the labels use their present forms.
            return shown with { OldLabel = request.Old is null ? null : Label(request.Old, false), Diagnostic = exception.Message };
        }
    }

    /// <summary>
    /// Text is null when the file is absent from that side, and Label already reflects that
    /// absence.
    /// </summary>
    private sealed record Side(string? Text, string Label);

    private static async Task<Side> SideAsync(GitDocumentRequest request, GitSide side, IGitAccess git, string full,
        IFileScope fileScope, HostScopeTarget owner, CancellationToken cancellationToken)
    {
        // The cap is 8 × 1024 × 1024 = 8,388,608 bytes.
        var bytes = await ReadBytesAsync(request, side, git, full, 8L * 1024 * 1024, fileScope, owner, cancellationToken).ConfigureAwait(false);
        return new Side(bytes is null ? null : TextFiles.Decode(bytes), Label(side, bytes is null));
    }

    internal static async Task<byte[]?> ReadBytesAsync(GitDocumentRequest request, GitSide side, IGitAccess git,
        string full, long maximum, IFileScope fileScope, HostScopeTarget owner, CancellationToken cancellationToken)
    {
        // Each case returns null when the file does not exist on that side, and throws when it
        // exists but cannot be shown.
        switch (side)
        {
            case WorkingTreeSide:
            {
                var info = await fileScope.GetInfoAsync(full, cancellationToken).ConfigureAwait(false);
                if (info is null)
                {
                    return null;
                }
                // Directories and other non-file entries are errors here, not absences.
                if (info.Kind != FileEntryKind.File)
                {
                    throw new IOException("Select an ordinary file.");
                }
                return await ReadDiskAsync(fileScope, full, info, maximum, cancellationToken).ConfigureAwait(false);
            }
            case IndexSide index:
            {
                GitIndexFileContent content;
                content = await git.ReadFileAtIndexAsync(owner, new GitIndexFileRequest(request.Worktree, index.Path, maximum), cancellationToken).ConfigureAwait(false);
                await using (content)
                {
                    return content.Present ? await BlobAsync(content.Mode, content.Content, cancellationToken).ConfigureAwait(false) : null;
                }
            }
            case CommitSide commit:
            {
                var resolved = await git.ResolveCommitAsync(owner, request.Worktree, commit.Reference, cancellationToken).ConfigureAwait(false);
                // A HEAD that does not resolve counts as an absent file. Any other unresolved
                // reference is an error.
                if (resolved.CommitId is null)
                {
                    if (commit.Reference != "HEAD")
                    {
                        throw new IOException(commit.Reference + " does not name a commit.");
                    }
                    return null;
                }
                var value = await git.ReadFileAtCommitAsync(owner, new GitFileAtCommitRequest(request.Worktree, resolved.CommitId,
                    commit.Path, maximum), cancellationToken).ConfigureAwait(false);
                await using (value)
                {
                    return value.Present ? await BlobAsync(value.Mode, value.Content, cancellationToken).ConfigureAwait(false) : null;
                }
            }
            default:
                throw new ArgumentException("Unknown version.", nameof(side));
        }
    }

    private static string Label(GitSide side, bool absent) => side switch
    {
        WorkingTreeSide => absent ? "Not in the working tree" : "Working tree",
        IndexSide => absent ? "Not in the staged changes" : "Staged",
        CommitSide { Reference: "HEAD" } => absent ? "Not in the last commit" : "Last commit",
        CommitSide commit => absent ? "Not in " + Reference(commit.Reference) : Reference(commit.Reference),
        _ => throw new ArgumentException("Unknown version.", nameof(side)),
    };

    /// <summary>
    /// A 40- or 64-character all-lowercase hex reference is shortened to its first 7 characters.
    /// Branch names and uppercase hex pass through unchanged.
    /// </summary>
    private static string Reference(string reference)
        => reference.Length is 40 or 64 && reference.All(char.IsAsciiHexDigitLower)
            ? reference[..7] : reference;

    private static async Task<byte[]> ReadDiskAsync(IFileScope scope, string file, FileEntry info, long maximum, CancellationToken cancellationToken)
    {
        // Rejects the file early using its reported size. The message divides by whole MiB, so
        // 8,388,608 shows as "8 MiB".
        if (info.Size > maximum)
        {
            throw new IOException($"File exceeds the {maximum / (1024 * 1024)} MiB view limit.");
        }
        using var output = new MemoryStream();
        var stream = await scope.OpenReadAsync(file, cancellationToken).ConfigureAwait(false);
        await using (stream)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The limit is checked again during reading because the file can grow after its
                // size was first read.
                if (output.Length + count > maximum)
                {
                    throw new IOException($"File exceeds the {maximum / (1024 * 1024)} MiB view limit.");
                }
                output.Write(buffer, 0, count);
            }
        }
        // A size or timestamp that differs from the first read, or a deleted file, means the bytes
        // may mix two states, so the read is rejected.
        var after = await scope.GetInfoAsync(file, cancellationToken).ConfigureAwait(false);
        if (after is null || after.Size != info.Size || after.LastModifiedUtc != info.LastModifiedUtc)
        {
            throw new IOException("The file changed while reading. Refresh to try again.");
        }
        return output.ToArray();
    }

    private static async Task<byte[]> BlobAsync(string mode, Stream content, CancellationToken cancellationToken)
    {
        // Only Git's regular-file modes are accepted. Symlinks, submodules and other entries are
        // rejected.
        if (mode is not "100644" and not "100755")
        {
            throw new IOException("Comparison supports ordinary text files only.");
        }
        using var bytes = new MemoryStream();
        // No size check is made here. The maximum was already passed in the index and commit
        // requests.
        await content.CopyToAsync(bytes, cancellationToken).ConfigureAwait(false);
        return bytes.ToArray();
    }
}
