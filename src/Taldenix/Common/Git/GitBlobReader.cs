using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Taldenix.Common.Git;

/// <summary>
/// Reads committed blob bodies from one long-lived <c>git cat-file --batch</c> process. Full
/// asynchronous operation.
/// </summary>
public sealed class GitBlobReader : IAsyncDisposable
{
    private const int HeaderLimit = 256;
    private readonly IGitProcess process;
    private readonly GitCommands git;
    private readonly string worktree;
    private readonly bool partialClone;
    private readonly Stream input;
    private readonly Stream output;
    private readonly Task drain;
    private readonly GitObjectFormat format;
    private readonly byte[] buffer = new byte[64 * 1024];
    private int start;
    private int end;
    private bool faulted;
    private int disposed;

    private GitBlobReader(IGitProcess process, GitObjectFormat format, GitCommands git, string worktree,
        bool partialClone)
    {
        this.process = process;
        this.format = format;
        this.git = git;
        this.worktree = worktree;
        this.partialClone = partialClone;

        input = process.StandardInput
            ?? throw new InvalidOperationException("The object reader needs redirected input.");
        output = process.StandardOutput
            ?? throw new InvalidOperationException("The object reader needs redirected output.");

        // Drained continuously so a diagnostic cannot fill its pipe and stall the reader.
        Stream errors = process.StandardError ?? throw new InvalidOperationException("The object reader needs redirected output.");
        drain = errors.CopyToAsync(Stream.Null);
    }

    #region Lifecycle

    /// <summary>Starts the reader over the repository's configured object format — the only
    /// hexadecimal widths revision names resolve to, so the only object IDs this repository has.</summary>
    internal static async Task<GitBlobReader> StartAsync(GitCommands git, string worktree, GitObjectFormat format,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(git);
        bool partialClone = await IsPartialCloneAsync(git, worktree, cancellationToken).ConfigureAwait(false);
        IGitProcess process = await git.StartReadAsync(worktree, ["cat-file", "--batch"], cancellationToken)
            .ConfigureAwait(false);
        try
        {
            return new GitBlobReader(process, format, git, worktree, partialClone);
        }
        catch
        {
            await process.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<bool> IsPartialCloneAsync(GitCommands git, string worktree,
        CancellationToken cancellationToken)
    {
        GitRunResult run = await git.RunReadAsync(worktree, ["config", "--get-regexp",
            "^(extensions\\.partialclone|remote\\..+\\.promisor)$"], cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (run.Exit is { ExitCode: 1, Diagnostic: null } && run.Output.Length == 0)
        {
            // Nothing configured: the key's own unset status, not a reader that could not run.
            return false;
        }

        GitOperationChecks.Check(run, "read the repository configuration");
        foreach (string entry in Encoding.UTF8.GetString(run.Output).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (entry.StartsWith("extensions.partialclone ", StringComparison.Ordinal))
            {
                return true;
            }

            // remote.<name>.promisor. Remote names may contain dots, so the key ends at the last
            // ".promisor".
            if (entry.StartsWith("remote.", StringComparison.Ordinal))
            {
                int index = entry.LastIndexOf(".promisor", StringComparison.Ordinal);
                if (index >= 0)
                {
                    string value = entry[(index + ".promisor".Length)..];
                    // An empty value means true (git-config). After the separating space comes the
                    // value; anything else is another key sharing the prefix.
                    if (value.Length == 0 || value[0] == ' ' && IsTrue(value[1..]))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>git-config's boolean: true, yes and on, any capitalization, or a nonzero integer.</summary>
    private static bool IsTrue(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase) ||
        long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number) && number != 0;

    private static GitReadException ObjectMissing() => new GitReadException(GitReadFailure.ObjectMissing,
        "The object is not in the local object store; nothing was fetched.");
    #endregion

    #region IAsyncDisposable

    /// <summary>Closes the process and awaits it, draining its diagnostics. Idempotent.</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            await input.DisposeAsync().ConfigureAwait(false);
        }
        catch (IOException)
        {
            // The process already closed its end.
        }

        await process.DisposeAsync().ConfigureAwait(false);
        try
        {
            await drain.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException
            or OperationCanceledException)
        {
            // A pipe closed by the process's own disposal; the exit status is already recorded.
        }
    }
    #endregion

    #region Reading

    /// <summary>The object's bytes if it is a blob no larger than the limit; otherwise a
    /// <see cref="GitReadException"/>. Context-free.</summary>
    /// <remarks>
    /// A limit beyond the platform's largest single array is <see cref="ArgumentOutOfRangeException"/>,
    /// not a clamp: the answer would otherwise read "over the limit" for a result that could never
    /// exist, and no caller could act on it.
    /// </remarks>
    public async Task<byte[]> ReadAsync(string objectId, long maximumBytes, CancellationToken cancellationToken)
    {
        if (!GitPaths.IsObjectId(objectId.AsSpan(), format))
        {
            throw new ArgumentException("A blob read needs a full object ID of the repository's format.",
                nameof(objectId));
        }

        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumBytes, Array.MaxLength);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (faulted)
        {
            throw new IOException("The object reader stopped after an earlier failure.");
        }

        // An object not yet in the local store is answered here, without waking the transport: this
        // reader serves one repository, and --batch would otherwise name the promisor remote and fetch
        // it over the network. Only partial clones pay the lookup.
        if (partialClone && !await GitObjects.IsPresentAsync(git, worktree, objectId, cancellationToken)
            .ConfigureAwait(false))
        {
            throw ObjectMissing();
        }

        bool usable = false;
        try
        {
            await input.WriteAsync(Encoding.ASCII.GetBytes(objectId + "\n"), cancellationToken).ConfigureAwait(false);
            await input.FlushAsync(cancellationToken).ConfigureAwait(false);

            string header = await ReadHeaderAsync(cancellationToken).ConfigureAwait(false);
            if (header == objectId + " missing")
            {
                usable = true;
                throw ObjectMissing();
            }

            string[] parts = header.Split(' ');
            if (parts.Length != 3 || parts[1] != "blob" || parts[0] != objectId ||
                !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out long size))
            {
                throw new InvalidDataException("Git's object reader returned an unexpected header.");
            }

            if (size > maximumBytes)
            {
                // The body is never copied: the stream is left mid-object, so the process is faulted.
                throw new GitReadException(GitReadFailure.LimitExceeded,
                    "The committed file is larger than the limit; nothing was read.");
            }

            byte[] body = new byte[size];
            await ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
            byte[] terminator = new byte[1];
            await ReadExactlyAsync(terminator, cancellationToken).ConfigureAwait(false);
            if (terminator[0] != '\n')
            {
                throw new InvalidDataException("Git's object reader returned an unexpected header.");
            }

            usable = true;
            return body;
        }
        finally
        {
            if (!usable)
            {
                faulted = true;
            }
        }
    }
    #region I/O over a single buffer

    private async Task<string> ReadHeaderAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            int index = Array.IndexOf(buffer, (byte)'\n', start, end - start);
            if (index >= 0)
            {
                string header = Encoding.ASCII.GetString(buffer, start, index - start);
                start = index + 1;
                return header;
            }

            if (end - start >= HeaderLimit)
            {
                throw new InvalidDataException("Git's object reader returned an unexpected header.");
            }

            if (await FillAsync(cancellationToken).ConfigureAwait(false) == 0)
            {
                throw new IOException("Git's object reader ended before the object did.");
            }
        }
    }

    /// <summary>Reads exactly the destination, copying what the header already buffered first.</summary>
    private async Task ReadExactlyAsync(byte[] destination, CancellationToken cancellationToken)
    {
        int copied = Math.Min(destination.Length, end - start);
        Array.Copy(buffer, start, destination, 0, copied);
        start += copied;

        while (copied < destination.Length)
        {
            int read = await output.ReadAsync(destination.AsMemory(copied), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                throw new IOException("Git's object reader ended before the object did.");
            }

            copied += read;
        }
    }

    private async Task<int> FillAsync(CancellationToken cancellationToken)
    {
        if (start > 0)
        {
            Array.Copy(buffer, start, buffer, 0, end - start);
            end -= start;
            start = 0;
        }

        int count = await output.ReadAsync(buffer.AsMemory(end), cancellationToken).ConfigureAwait(false);
        end += count;
        return count;
    }
    #endregion
    #endregion
}
